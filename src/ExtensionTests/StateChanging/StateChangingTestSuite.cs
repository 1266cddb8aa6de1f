using ExtensionTests.General;
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.Utils;
using Genetec.VideoSurveillance.UnitDiscovery;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ExtensionTests.StateChanging
{
	[TestSuiteDescription(Name = "General State Changing Suite", Path = "StateChanging", Order = 13)]
	public abstract class StateChangingTestSuite : ExtensionTestSuite
	{
		protected enum TestOrder
		{
			/// <summary>
			/// FirmwareUpgrade is 1 and is cast to int for the test's Order.
			/// </summary>
			Undefined = 0,
			FirmwareUpgrade,
			Last
		}

		protected StateChangingTestSuite(TestEngine engine)
			: base(engine)
		{
		}

		/// <summary>
		/// Creates the firmware upgrade engine which is going to be used by VideoUnitFirmwareUpgrade task.
		/// If null, VUFU is going to use the default engine.
		/// </summary>
		protected virtual IFWUEngine CreateFirmwareUpgradeEngine()
		{

			// FirmwareUpgradeTest throws a Failed TestCaseException when this returns null. A
			// suite must override this method for the upgrade to run.
			return null;
		}

		/// <summary>
		/// Does a firmware update
		/// </summary>
		/// <param name="result">test result to update.</param>
		/// <param name="xmlConfigFilePath">
		/// The XML configuration file path, corresponding to the firmware bundle.
		/// as returned by <see cref="TestEngine.XmlConfigFilePath"/>
		/// </param>
		/// <param name="cancellationToken">
		/// Object to be passed along the task to notify a request for cancellation
		/// </param>
		/// <returns>
		/// Test result. Status can be:
		/// <list type="bullet">
		///		<item>
		///			<term><see cref="ResultStatus.NotSupported"/></term>
		///			<description>
		///				if firmware upgrade is not supported.
		///			</description>
		///		</item>
		///		<item>
		///			<term><see cref="ResultStatus.Success"/></term>
		///			<description>
		///				if firmware upgrade was successful.
		///			</description>
		///		</item>
		///		<item>
		///			<term><see cref="ResultStatus.Failed"/></term>
		///			<description>
		///				if firmware upgrade failed. See logs for details.
		///			</description>
		///		</item>
		/// </list>
		/// </returns>
		protected async Task<AbsTestResult> FirmwareUpgradeTest(AbsTestResult result, string xmlConfigFilePath, CancellationToken cancellationToken)
		{
			// Missing capability gives NotSupported. An unparsable boolean gives Failed. A false
			// value gives NotSupported. These checks return before the try, so the unit is not
			// deleted on these paths.
			if (!m_unitCaps.Params.TryGetValue(Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums.ParameterType.FirmwareUpgrade, out var param))
			{
				LogNotSupported("FirmwareUpgrade is not supported (Capability is not present)");
				return result.SetStatus(ResultStatus.NotSupported);
			}
			var firmwareUpgradeSupported = false;
			if (!param.TryGetBoolValue(out firmwareUpgradeSupported))
			{
				LogFailure($"Malformed value for FirmwareUpgrade capability : '{param.Value}'");
				return result.SetStatus(ResultStatus.Failed);
			}
			else if (!firmwareUpgradeSupported)
			{
				LogNotSupported("FirmwareUpgrade is not supported according to capabilities");
				return result.SetStatus(ResultStatus.NotSupported);
			}

			string fwUpgradeFilePath = m_engine.Config.GetString("FirmwareUpgrade.FilePath");

			// This check is also outside the try. A null or missing path returns Failed without
			// the finally's unit deletion.
			if (fwUpgradeFilePath == null || !File.Exists(fwUpgradeFilePath))
			{
				LogFailure($"Firmware file does not seem to exist. Provided path is '{fwUpgradeFilePath}'");
				return result.SetStatus(ResultStatus.Failed);
			}

			try
			{
				try
				{
					LogInfo("FirmwareUpgrade is supported");

					// Passed to WaitAny below, so the value is read as milliseconds. A malformed
					// config value here is caught and goes to GenericHandler.
					var timeout = m_engine.Config.GetInt("FirmwareUpgrade.Timeout");
					var upgradeEngine = CreateFirmwareUpgradeEngine();
					if (upgradeEngine == null)
					{
						throw new TestCaseException(
							ResultStatus.Failed,
							"Could not create the firmware upgrade engine"
						);
					}
					using (var firmwareUpgradeTask = new VideoUnitFirmwareUpgrade())
					{
						firmwareUpgradeTask.Initialize(upgradeEngine);
						string licenseContent = string.Empty;

						string extensionConfigXml = File.ReadAllText(xmlConfigFilePath);
						if (string.IsNullOrEmpty(extensionConfigXml))
						{
							LogFailure($"Extension config file located in '{xmlConfigFilePath}' is empty");
							return result.SetStatus(ResultStatus.Failed);
						}

						using (var upgradeFinished = new AutoResetEvent(false))
						{
							bool succeeded = false;

							firmwareUpgradeTask.Completed += (src, args) =>
							{
								// succeeded is captured by the closure and is read only after
								// WaitAny returns.
								succeeded = firmwareUpgradeTask.Succeeded;
								upgradeFinished.Set();
							};
							firmwareUpgradeTask.StatusChanged += (s, e) =>
							{
								string upgradeStatus = firmwareUpgradeTask.Status;
								int percentage = (int)firmwareUpgradeTask.Progress;
								m_engine.SetProgress("Firmware Upgrade > " + upgradeStatus, percentage);
							};

							var unitConfig = m_engine.GetUnitConfig();
							// A malformed IP address or port throws here, and the catch below
							// handles it.
							var unitIp = IPAddress.Parse(unitConfig.IPAddress);
							var unitPort = ushort.Parse(unitConfig.HttpPort);

							firmwareUpgradeTask.Upgrade(
								unitIp,
								unitPort,
								m_engine.GetUnitConfig().UserName,
								m_engine.GetUnitConfig().Password,
								licenseContent,
								extensionConfigXml,
								fwUpgradeFilePath,
								false,
								false
							);

							// 0 means the upgrade completed, 1 means cancellation was requested,
							// and WaitTimeout means the timeout elapsed first.
							var waitResult = WaitHandle.WaitAny(
								new WaitHandle[] { upgradeFinished, cancellationToken.WaitHandle },
								timeout
							);

							// The task logs are copied on every outcome, before the timeout and
							// cancellation checks.
							foreach (var log in firmwareUpgradeTask.Logs)
							{
								LogInfo(log);
							}

							if (waitResult == WaitHandle.WaitTimeout)
							{
								LogFailure($"Firmware upgrade task exceeded the {timeout} timeout");
								return result.SetStatus(ResultStatus.Failed);
							}
							else if (waitResult == 1)
							{
								LogInfo("Firmware upgrade has been cancelled");
								// The OperationCanceledException goes to the inner catch. The
								// finally still deletes the unit.
								cancellationToken.ThrowIfCancellationRequested();
							}

							if (!succeeded)
							{
								LogFailure("Firmware upgrade failed");
								return result.SetStatus(ResultStatus.Failed);
							}
							else
							{
								LogSuccess("Firmware has been uploaded");

								return result.SetStatus(ResultStatus.Success);
							}
						}
					}
				}
				catch (Exception ex)
				{
					TestCaseException.GenericHandler(this, ex, result);
				}
			}
			finally
			{
				// explicitly delete unit from server, do not trust task to do it
				await m_extensionWrapper.DeleteUnitAsync(m_unitGuid);
			}

			// Reached only through the catch. Every normal path returns inside the try.
			return result;
		}
	}
}
