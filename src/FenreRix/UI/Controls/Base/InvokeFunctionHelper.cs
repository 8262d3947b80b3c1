/*
 * Runs a delegate on a control's UI thread. When InvokeRequired is true, Control.Invoke marshals
 * the call synchronously; otherwise the delegate runs on the calling thread. An
 * ObjectDisposedException whose ObjectName equals the control's Name, read before the call, is
 * swallowed, and the generic form then returns default. Any other such exception is rethrown.
 */
using System;
using System.Windows.Forms;

namespace FenreRix.UI.Controls.Base
{
	public static class InvokeFunctionHelper
	{
		public static void InvokeFunction(this Control ctrl, Action function)
		{
			if (CanInvoke(ctrl))
			{
				var oldControlName = ctrl.Name;
				try
				{
			      ctrl.Invoke(function);
				}
				catch (ObjectDisposedException ex)
				{
					if (!string.Equals(oldControlName, ex.ObjectName))
			        	throw;
				}
				
			}else
			{
			 function();
			}
		}

        private static bool CanInvoke(Control ctrl) 
        {
            return ctrl.InvokeRequired;
        }

		public static RESULT_TYPE InvokeFunction<RESULT_TYPE>(this Control ctrl, Func<RESULT_TYPE> function)
		{
            if (CanInvoke(ctrl))
            {
				var oldControlName = ctrl.Name;
				try
			   {
					return ((RESULT_TYPE)ctrl.Invoke(function));
				}catch(ObjectDisposedException ex)
				{
				   if (!string.Equals(oldControlName, ex.ObjectName))
						throw ex;
					else
						return default(RESULT_TYPE);
				}
			}
			else
			{
				return function();
			}
		}
	}
}
