/*
 * Static helpers for SDK code: run delegates on the editor's UI thread through the shared script
 * editor, run actions on a thread-pool thread with their own default runspace, and check
 * arguments.
 */
using System;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Windows.Forms;
using FenreRix.Engine;
using FenreRix.Engine.Shell;

namespace FenreRix.SDK
{
    internal static class SDK
    {
        internal static void Invoke(MethodInvoker method)
        {
            ScriptEditorFactory.CurrentInstance.Invoke(method);
        }

        internal static void InvokeAsync(Action action)
        {
            ThreadPool.QueueUserWorkItem(s => 
            {
                //Use MonadShell.CreateDefaultRunspace method to create a new Runspace.
                //The execution won't take effect if we use Runspace.DefaultRunspace = new Runspace().
                MonadShell.CreateDefaultRunspace(false);

                // The using disposes the runspace just created even when action throws; that
                // exception is logged and not rethrown, and Close is then skipped.
                using (Runspace runspace = Runspace.DefaultRunspace)
                {
                    try
                    {
                        action();
                        Runspace.DefaultRunspace.Close();
                    }
                    catch (Exception _ex)
                    {
                        Logger.StaticLogError(_ex);
                    }
                }
            });
        }

        internal static object InvokeGet(Function function)
        {
            return ScriptEditorFactory.CurrentInstance.Invoke(function);
        }

        internal static void CheckArgumentNull(object obj)
        {
            if (obj == null)
            {
                // The parameter name reported is always "object", whatever the caller's argument
                // was called.
                throw new ArgumentNullException("object");
            }
        }

        internal static void CheckNullOrEmpty(string parameter, string paramName)
        {
            if (parameter == null)
            {
                throw new ArgumentNullException(paramName);
            }
            // Only null and zero length are refused; a string of spaces passes.
            if (parameter.Length == 0)
            {
                throw new ArgumentException(new ArgumentException().Message, paramName);
            }
        }
    }
}
