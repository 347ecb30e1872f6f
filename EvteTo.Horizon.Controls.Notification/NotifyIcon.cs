using System;
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;

namespace EvteTo.Horizon.Controls.Notification
{
   /// <summary>
   /// A tray icon for WPF: an element placed in a window (usually a hidden one) that shows its
   /// icon, tooltip and balloon in the notification area through the framework's Windows Forms
   /// NotifyIcon. Right-click opens its ContextMenu; double-click runs DoubleClickCommand.
   /// </summary>
   public class NotifyIcon : FrameworkElement, IDisposable
   {
      /// <summary>
      /// The tray's tooltip text is limited to 63 characters.
      /// </summary>
      private const int MaximumToolTipLength = 63;

      private readonly Forms.NotifyIcon notifyIcon = new Forms.NotifyIcon();

      public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
         "IconSource", typeof(ImageSource), typeof(NotifyIcon), new PropertyMetadata(null, OnIconSourceChanged));

      public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(
         "ToolTipText", typeof(string), typeof(NotifyIcon), new PropertyMetadata(null, OnToolTipTextChanged));

      public static readonly DependencyProperty BalloonTitleProperty = DependencyProperty.Register(
         "BalloonTitle", typeof(string), typeof(NotifyIcon));

      public static readonly DependencyProperty BalloonTextProperty = DependencyProperty.Register(
         "BalloonText", typeof(string), typeof(NotifyIcon));

      public static readonly DependencyProperty DoubleClickCommandProperty = DependencyProperty.Register(
         "DoubleClickCommand", typeof(ICommand), typeof(NotifyIcon));

      public NotifyIcon()
      {
         notifyIcon.MouseUp += OnMouseUp;
         notifyIcon.DoubleClick += OnDoubleClick;
         notifyIcon.Visible = true;
      }

      public ImageSource IconSource
      {
         get { return (ImageSource)GetValue(IconSourceProperty); }
         set { SetValue(IconSourceProperty, value); }
      }

      public string ToolTipText
      {
         get { return (string)GetValue(ToolTipTextProperty); }
         set { SetValue(ToolTipTextProperty, value); }
      }

      public string BalloonTitle
      {
         get { return (string)GetValue(BalloonTitleProperty); }
         set { SetValue(BalloonTitleProperty, value); }
      }

      public string BalloonText
      {
         get { return (string)GetValue(BalloonTextProperty); }
         set { SetValue(BalloonTextProperty, value); }
      }

      public ICommand DoubleClickCommand
      {
         get { return (ICommand)GetValue(DoubleClickCommandProperty); }
         set { SetValue(DoubleClickCommandProperty, value); }
      }

      private bool IsDisposed { get; set; }

      /// <summary>
      /// Shows a balloon with the bound title and text for the given time; the title stands for an
      /// empty text, since the tray shows no balloon without one.
      /// </summary>
      public void ShowCustomBalloonTip(int milliseconds)
      {
         // A source changed on another thread reaches the bindings later; the balloon reads it now.
         GetBindingExpression(BalloonTitleProperty)?.UpdateTarget();
         GetBindingExpression(BalloonTextProperty)?.UpdateTarget();
         var text = string.IsNullOrEmpty(BalloonText) ? BalloonTitle : BalloonText;
         if (IsDisposed || string.IsNullOrEmpty(text))
         {
            return;
         }

         notifyIcon.ShowBalloonTip(milliseconds, BalloonTitle ?? string.Empty, text, Forms.ToolTipIcon.None);
      }

      private static void OnIconSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         var owner = (NotifyIcon)d;
         var old = owner.notifyIcon.Icon;
         owner.notifyIcon.Icon = ToIcon(e.NewValue as BitmapSource);
         old?.Dispose();
      }

      private static void OnToolTipTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         var text = e.NewValue as string ?? string.Empty;
         ((NotifyIcon)d).notifyIcon.Text = text.Length > MaximumToolTipLength ? text.Substring(0, MaximumToolTipLength) : text;
      }

      /// <summary>
      /// The tray takes a GDI icon, so the image is encoded as PNG and read back as a bitmap.
      /// </summary>
      private static System.Drawing.Icon ToIcon(BitmapSource source)
      {
         if (source == null)
         {
            return null;
         }

         var encoder = new PngBitmapEncoder();
         encoder.Frames.Add(BitmapFrame.Create(source));
         using (var stream = new MemoryStream())
         {
            encoder.Save(stream);
            stream.Position = 0;
            using (var bitmap = new System.Drawing.Bitmap(stream))
            {
               var handle = bitmap.GetHicon();
               try
               {
                  return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(handle).Clone();
               }
               finally
               {
                  DestroyIcon(handle);
               }
            }
         }
      }

      private void OnMouseUp(object sender, Forms.MouseEventArgs e)
      {
         if (e.Button != Forms.MouseButtons.Right || ContextMenu == null)
         {
            return;
         }

         ContextMenu.DataContext = DataContext;
         ContextMenu.Placement = PlacementMode.MousePoint;
         ContextMenu.IsOpen = true;

         // The menu closes on a click elsewhere only when its window is in the foreground.
         var source = PresentationSource.FromVisual(ContextMenu) as HwndSource;
         if (source != null)
         {
            SetForegroundWindow(source.Handle);
         }
      }

      private void OnDoubleClick(object sender, EventArgs e)
      {
         var command = DoubleClickCommand;
         if (command != null && command.CanExecute(null))
         {
            command.Execute(null);
         }
      }

      /// <summary>
      /// Removes the icon from the tray.
      /// </summary>
      public void Dispose()
      {
         if (IsDisposed)
         {
            return;
         }

         IsDisposed = true;
         notifyIcon.Visible = false;
         notifyIcon.Icon?.Dispose();
         notifyIcon.Dispose();
      }

      [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
      private static extern bool DestroyIcon(IntPtr handle);

      [System.Runtime.InteropServices.DllImport("user32.dll")]
      private static extern bool SetForegroundWindow(IntPtr handle);
   }
}
