/*
 * Runs the state changing suite through the extension and adds a FirmwareUpgrade test. That test
 * passes the shared firmware upgrade procedure the XML parameters path and uses the extension
 * itself as the upgrade engine.
 */
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.VideoSurveillance.UnitDiscovery;
using System.Threading;
using System.Threading.Tasks;

namespace ExtensionTests.StateChanging
{
	/// <summary>
	/// State changing suite run through the extension, which upgrades the unit's firmware.
	/// </summary>
	public class ExtensionStateChangingTestSuite : StateChangingTestSuite
	{
		public ExtensionStateChangingTestSuite(TestEngine engine)
			: base(engine)
		{
		}

		/// <summary>
		/// The attribute names the capability and the two configurable parameters that the test
		/// depends on: the firmware file path and the timeout.
		/// </summary>
		[TestDescription(
			Name = "FirmwareUpgrade",
			Description = "Uploads the firmware file given in the configurable parameters to the unit.",
			RequirementLevel = TestRequirementLevel.Optional,
			Order = (int)TestOrder.FirmwareUpgrade,
			RequiredCaps = "FirmwareUpgrade",
			RequiredConfigurableParameters = new[] { "FirmwareUpgrade.FilePath", "FirmwareUpgrade.Timeout" })]
		public async Task<AbsTestResult> FirmwareUpgrade(CancellationToken cancellationToken)
		{
			// The result starts with the Null status, and FirmwareUpgradeTest sets the outcome.
			return await FirmwareUpgradeTest(BuildTestResult(ResultStatus.Null), m_engine.XmlConfigFilePath, cancellationToken);
		}

		protected override IFWUEngine CreateFirmwareUpgradeEngine()
		{
			// The extension object itself is returned as the firmware upgrade engine, so no
			// separate engine is created.
			return m_extension;
		}
	}
}
