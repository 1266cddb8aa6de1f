// Stand-in for the unit-driver interface enumerations: entity types, capability parameters and commands.
namespace Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums
{
    public enum EntityType
    {
        Unit, Camera, VideoEncoder, VideoStream, AudioInput, AudioOutput, Ptz, MetadataStream
    }

    public enum ParameterType
    {
        FirmwareVersion, FirmwareUpgrade, CurrentUTCDateTime, ChangeAllNetworkSettingsCapability,
        IPAddress, SubnetMask, Gateway, DHCP, CurrentIPAddress, CurrentSubnetMask, CurrentGateway,
        AvailableConnectionTypes, OwnerInterfaceId, EncoderEncryption, EncoderReset,
        Resolution, IsCodecSwitchable, VideoEncoder_CaptureModeList, VideoInput_Stream_SupportedResolutionList,
        AudioInputGain, AudioOutputVolume, AudioInputType, AudioInputSupportedTypes, AudioInputSamplingRate,
        AudioInputSupportedSamplingRates, AudioInputChangeSamplingRate, AudioInputBitRate, AudioInputSupportedBitRates,
        AudioInputChangeBitRate, AudioInputDataFormat, AudioInputSupportedDataFormats,
        PeopleCountingSupported, MotionDetectionParameters_Level, MotionDetectionParameters_ObjectSize,
        MotionDetectionParameters_Sensitivity, VideoInput_HardwareMotionDetectionColumnSize,
        VideoInput_HardwareMotionDetectionMaxRoiCount, VideoInput_HardwareMotionDetectionRoiCount,
        VideoInput_HardwareMotionDetectionRowSize, VideoInput_IsHardwareMotionDetectionEnabled,
        VideoInput_IsHardwareMotionDetectionRoiSupported, VideoInput_IsHardwareMotionDetectionSupported,
        VideoInput_OSDCharacterStorageSize,
        ActionGoPresetPosition, ActionStorePresetPosition, GetPtzCoordinates, GotoX, GotoY, MinTilt, MaxTilt,
        PTZPanGotoMin, PTZPanGotoMax, PanSpeed, TiltSpeed, PresetCount, PresetId, StartPreset,
        PtzHardwareGotoPresetSupport, PtzHardwareGotoRelativePositionSupport, PtzHardwareMoveSupport,
        PtzHardwareStopSupport, PtzMaximumZoomRatio, PtzPanning, PtzTilting, PtzPresetIdNb, PtzSupportsBasicInterface,
        PtzHardwareGotoAbsolutePositionSupport, PtzHardwareZoomSupport, PtzZooming,
        VideoInput_Stream_Codec, VideoInput_Stream_SupportedCodecList, VideoInput_Stream_Resolution, VideoInput_Stream_FrameRate,
        VideoInput_Stream_SupportedFrameRateList, VideoInput_Stream_BitRate, VideoInput_Stream_KeyFrameInterval
    }

    public enum CommandType
    {
        SoftwareReset, ConfigRefreshRequest, StartEventAnalytics, StopEventAnalytics, PreparePlayback,
        GotoPreset, GotoRelative, PanTiltStart, PanTiltStop, PresetGoto, PresetStore, SetPreset,
        GotoAbsolute, ZoomStart, ZoomStop
    }
}
