using System;
using System.Windows;
using System.Windows.Threading;

namespace EvteTo.Horizon.Common.MVVM
{
   /// <summary>
   /// Runs actions on the dispatcher of a given object, or of the application when it is null.
   /// </summary>
   public static class SafeDispatcher
   {
      /// <summary>
      /// Runs the action at once when already on that dispatcher, else waits for it there.
      /// </summary>
      public static void SafeInvoke(DispatcherObject dispatcherObject, Action action)
      {
         var dispatcher = GetDispatcher(dispatcherObject);
         if (dispatcher == null || dispatcher.CheckAccess())
         {
            action();
         }
         else
         {
            dispatcher.Invoke(action);
         }
      }

      /// <summary>
      /// Queues the action on that dispatcher and returns.
      /// </summary>
      public static void SafeBeginInvoke(DispatcherObject dispatcherObject, Action action)
      {
         var dispatcher = GetDispatcher(dispatcherObject);
         if (dispatcher == null)
         {
            action();
         }
         else
         {
            dispatcher.BeginInvoke(action);
         }
      }

      private static Dispatcher GetDispatcher(DispatcherObject dispatcherObject)
      {
         return dispatcherObject?.Dispatcher ?? Application.Current?.Dispatcher;
      }
   }
}
