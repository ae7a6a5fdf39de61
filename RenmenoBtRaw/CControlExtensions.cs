using System;

using System.Runtime.CompilerServices;

using System.Windows.Forms;
using System.Windows;


namespace RenmenoBtRaw
// //on Ctrl viewer;
{
    internal static class CControlExtensions   //On Form passed in as parameter;
    {
        /// <summary>
        /// Runs invoker synchronously on the thread that owns control, passing control back in as
        /// the argument.
        /// </summary>
        public static void InvokeOnOwnerThread<T>(this T control, Action<T> invoker)
            where T : Control
        {
            if (control.InvokeRequired)
            {
                control.Invoke(invoker, control);
            }
            else
            {
                invoker(control);
            }
        }

        public static void Invoke(this Control @this, Action action)
        {
            if (@this == null)
                throw new ArgumentNullException("@this");
            if (action == null)
                throw new ArgumentNullException("action");
            // InvokeRequired is false when no handle exists yet, so the action then runs on the
            // calling thread.
            if (@this.InvokeRequired)
            {   //Note: BeginInvoke is async, but Invoke is sync
                @this.Invoke(action);
            }
            else
            {   //The control has not created its handle yet, or on UI thread already;
                action();
            }
        }
    }
}   //EoN
