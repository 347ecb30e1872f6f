using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;

namespace EvteTo.Horizon.Common.MVVM
{
   /// <summary>
   /// Base of the view models: raises PropertyChanged for the properties set through SetProperty.
   /// </summary>
   public abstract class ObservableObject : INotifyPropertyChanged
   {
      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// Returns the field, creating it with init on its first read.
      /// </summary>
      protected T GetPropertyWithInit<T>(ref T field, Func<T> init) where T : class
      {
         if (field == null)
         {
            field = init();
         }
         return field;
      }

      /// <summary>
      /// Stores the value and, when it changed, raises PropertyChanged with the name of the
      /// property the expression reads, e.g. () => this.Performance gives "Performance".
      /// </summary>
      protected bool SetProperty<T>(ref T field, T value, Expression<Func<T>> property)
      {
         if (EqualityComparer<T>.Default.Equals(field, value))
         {
            return false;
         }

         field = value;
         OnPropertyChanged(((MemberExpression)property.Body).Member.Name);
         return true;
      }

      protected void OnPropertyChanged(string propertyName)
      {
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
      }
   }
}
