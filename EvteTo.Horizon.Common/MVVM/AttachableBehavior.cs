using System;
using System.Windows;

namespace EvteTo.Horizon.Common.MVVM
{
   /// <summary>
   /// Lets a view model reach an element of its view: the view attaches the element through
   /// <see cref="Behaviors.AttachProperty"/>.
   /// </summary>
   public interface IAttachableBehavior
   {
      void Attach(object element);

      T GetAssociatedObject<T>() where T : class;
   }

   /// <summary>
   /// Holds the attached element and runs AttachAction on it when it is attached.
   /// </summary>
   public class AttachableBehavior<T> : IAttachableBehavior where T : class
   {
      public T AssociatedObject { get; private set; }

      public Action<T> AttachAction { get; set; }

      public void Attach(object element)
      {
         AssociatedObject = (T)element;
         AttachAction?.Invoke(AssociatedObject);
      }

      public TObject GetAssociatedObject<TObject>() where TObject : class
      {
         return AssociatedObject as TObject;
      }
   }

   /// <summary>
   /// The attached property by which a view hands its element to a behavior, e.g.
   /// mvvm:Behaviors.Attach="{Binding MainWindow}" on the window.
   /// </summary>
   public static class Behaviors
   {
      public static readonly DependencyProperty AttachProperty = DependencyProperty.RegisterAttached(
         "Attach", typeof(IAttachableBehavior), typeof(Behaviors), new PropertyMetadata(null, OnAttachChanged));

      public static IAttachableBehavior GetAttach(DependencyObject element)
      {
         return (IAttachableBehavior)element.GetValue(AttachProperty);
      }

      public static void SetAttach(DependencyObject element, IAttachableBehavior value)
      {
         element.SetValue(AttachProperty, value);
      }

      private static void OnAttachChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
      {
         (e.NewValue as IAttachableBehavior)?.Attach(element);
      }
   }
}
