/*
 * Hosts one RenderingWindow on a separate task, where the window is both constructed and run, and
 * logs any fault from that task. Frame notifications and the close request are passed to the
 * window through its Invoke method. Exceptions from frame updates and from closing are discarded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Genetec.UnitCertificationTool.Utils.Logging;

namespace ExtensionTests.Rendering.Video.Dependencies
{
    public class RenderingWindowManager
    {
        public RenderingWindow CurrentRenderingWindow { get; private set; }

	    private Task CurrentRenderingWindowTask { get; set; }

	    public RenderingWindowManager()
	    {
	    }

        public void FrameRenderedHandler()
	    {
	        Action action =
	            delegate
	            {
	                try
	                {
                        // Any exception from UpdateFrame inside the action is swallowed.
                        CurrentRenderingWindow.UpdateFrame();
	                }
	                catch (Exception)
	                {
	                }
	            };
            CurrentRenderingWindow.Invoke(action);
	    }

        public bool CreateAndStart(string title, AutoResetEvent renderingWindowReady, int maxWidth, int maxHeight)
        {
            var success = true;
            try
            {
                // This returns true as soon as the task is scheduled, not when the window is
                // ready; the caller waits on renderingWindowReady for that. The stored task is the
                // fault-logging continuation, not the window task itself.
                CurrentRenderingWindowTask = Task.Factory.StartNew(() =>
                                                                      {
                                                                          CurrentRenderingWindow = new RenderingWindow(title, maxWidth, maxHeight);
                                                                          CurrentRenderingWindow.Run(renderingWindowReady);
                                                                      }).ContinueWith(task =>
                                                                                      {
                                                                                          GlobalLogger.LogToFile(task.Exception);
                                                                                      }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception)
            {
                success = false;
            }
            // This is false only if starting the task threw an exception.
            return  success;
        }

        public void Close()
        {
            try
            {
                if (CurrentRenderingWindowTask != null)
                {
                    // Close is attempted only after CreateAndStart has stored a task.
                    CurrentRenderingWindow.Invoke(new Action(CurrentRenderingWindow.Close));
                }
            }
            catch (Exception)
            {
                // avoid exception when closing an already closed window
            }
        }
    }
}
