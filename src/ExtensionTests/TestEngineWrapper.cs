/*
 * Adapts a TestEngine to the ITestEngine interface. Each property get/set and method call is
 * forwarded straight to the wrapped engine, and the wrapper holds no state beyond that reference.
 * The constructor rejects null, so every later forward can assume an engine is present.
 */
namespace ExtensionTests
{
    using Genetec.UnitCertificationTool.CertificationTestEngine;
    using Genetec.UnitCertificationTool.Utils.Configurable;
    using ExtensionWrapper;
    using System;

    public class TestEngineWrapper : ITestEngine
    {
        private TestEngine m_engine = null;

        public TestEngineWrapper(TestEngine engine)
        {
            // Failing here surfaces the missing engine at construction rather than as a null
            // reference on the first forwarded member.
            if (engine == null)
            {
                throw new ArgumentNullException(nameof(engine), "The provided TestEngine is null");
            }

            this.m_engine = engine;
        }

        public IImmutableConfigurableParameters Config { get => m_engine.Config; set => m_engine.Config = value; }
        public int ProgressPercentage { get => m_engine.ProgressPercentage; set => m_engine.ProgressPercentage = value; }
        public string ProgressStepName { get => m_engine.ProgressStepName; set => m_engine.ProgressStepName = value; }
        public int ProgressStep { get => m_engine.ProgressStep; set => m_engine.ProgressStep = value; }

        public void SetProgress(string name, int percentage)
        {
            m_engine.SetProgress(name, percentage);
        }

        public void Progress()
        {
            m_engine.Progress();
        }
    }
}
