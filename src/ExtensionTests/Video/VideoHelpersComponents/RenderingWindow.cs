using ExtensionTests.Rendering.Video.Dependencies;
using ExtensionTests.Repository;
using System;

namespace ExtensionTests.Video.VideoHelpersComponents
{
    /// <summary>
    /// Represents a window which displays videos as they are rendered.
    /// </summary>
    public sealed class RenderingWindow : IDisposable
    {
        private RenderingEngine renderingEngine;

        // Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RenderingWindow"/> class.
        /// </summary>
        public RenderingWindow(IOngoingTestFrameworkData ongoingTestFrameworkData, RenderingFrameSink frameSink, string windowTitle)
        {
            renderingEngine = new RenderingEngine();
            RenderingEngine.InitParams initArgs = new RenderingEngine.InitParams
            {
                MaxWindowWidth = ongoingTestFrameworkData.TestEngine.Config.GetInt("Video.Rendering.RenderingWindow.MaxWindowWidth"),
                MaxWindowHeight = ongoingTestFrameworkData.TestEngine.Config.GetInt("Video.Rendering.RenderingWindow.MaxWindowHeight"),
                TimeBetweenSavedFrames = ongoingTestFrameworkData.TestEngine.Config.GetInt("Video.Rendering.TimeBetweenSavedFrames")
            };
            // The test's cancellation token is handed to the engine so cancelling the test reaches
            // rendering.
            renderingEngine.Init(frameSink, initArgs, windowTitle, ongoingTestFrameworkData.CancellationToken);
        }

        /// <summary>
        /// Checks if there are any errors in the rendering window.
        /// </summary>
        public bool CheckForErrors(out string errors)
        {
            // The out value is always assigned, even when nothing is wrong.
            errors = string.Empty;
            bool containsErrors = false;
            // Messages are built only when the renderer reports errors. If neither specific flag
            // is set, the method returns true with an empty string.
            if (renderingEngine.Renderer.ContainsErrors())
            {
                containsErrors = true;
                if (renderingEngine.Renderer.IsCorrupted)
                {
                    // Each message ends in a newline so several concatenate as separate lines.
                    errors += "The renderer encountered an internal error.\n";
                }
                if (renderingEngine.Renderer.HasFailedAttemptsOfSavingAFrame())
                {
                    errors += "The renderer couldn't save one or more frames.\n";
                }
            }
            return containsErrors;
        }

        /// <summary>
        /// Stops the rendering window if it is running.
        /// </summary>
        public void Dispose()
        {
            // Only the engine is disposed; the frame sink passed to the constructor is not
            // disposed here.
            renderingEngine?.Dispose();
        }
    }
}
