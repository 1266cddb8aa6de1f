// Stand-in for the host's test coverage constraints that a test satisfies.
namespace TestCoverageGenerator
{
    public static class Constraints
    {
        public const TestConstraintId DeviceHasNetworkCapability = TestConstraintId.DeviceHasNetworkCapability;
    }
}
