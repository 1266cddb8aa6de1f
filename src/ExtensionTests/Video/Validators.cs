/*
 * Checks measured stream values against expected ones. Codec and resolution must match exactly as
 * strings, while frame rate, bit rate and GOP size may differ by a fraction of the expected value.
 * Each check writes a SUCCESS or FAILURE line to the output. A failure sets the result to Failed,
 * but checking goes on, so the output lists every mismatch.
 */
using Genetec.UnitCertificationTool.CertificationTestEngine;
using Genetec.UnitCertificationTool.CertificationTestEngine.Decoding;
using System;
using System.Text;

namespace ExtensionTests.Video
{
    /// <summary>
    /// Compares the values measured on a stream with the ones it was configured with.
    /// </summary>
    public static class Validators
    {
        /// <summary>
        /// Tolerances are fractions of the expected value, so 0.1 allows 10% either way.
        /// </summary>
        public const double FrameRateTolerance = 0.1;
        public const double BitRateTolerance = 0.2;
        public const double GopSizeTolerance = 0.1;

        /// <summary>
        /// Codec, resolution and frame rate, and also bit rate and GOP size when the expected values hold them.
        /// Each value is written to the output; one out of tolerance fails the result.
        /// </summary>
        public static TestResult ValidateStreamValues(StringBuilder output, StreamInformation measured, StreamInformation expected)
        {
            // The returned result starts as Success and only Validate can turn it to Failed.
            var result = new TestResult { Status = ResultStatus.Success };
            // Without a measurement, one failure line is written and nothing else is compared.
            if (measured == null)
            {
                output.AppendLine("FAILURE: No stream information was measured.");
                result.Status = ResultStatus.Failed;
                return result;
            }

            Validate(output, result, "Codec", measured.GetEncodingTypeString(), expected.GetEncodingTypeString(), measured.GetEncodingTypeString() == expected.GetEncodingTypeString());
            Validate(output, result, "Resolution", measured.GetResolutionString(), expected.GetResolutionString(), measured.GetResolutionString() == expected.GetResolutionString());
            ValidateValue(output, result, "Frame rate", measured.GetFrameRate(), expected.GetFrameRate(), FrameRateTolerance, "fps");
            // Bit rate and GOP size are compared only when the expected values hold them.
            if (expected.SupportsBitRate)
            {
                ValidateValue(output, result, "Bit rate", measured.GetBitRate(), expected.GetBitRate(), BitRateTolerance, "bit/s");
            }
            if (expected.SupportsGopSize)
            {
                ValidateValue(output, result, "GOP size", measured.GetGopSize(), expected.GetGopSize(), GopSizeTolerance, "frames");
            }

            return result;
        }

        private static void ValidateValue(StringBuilder output, TestResult result, string name, double measured, double expected, double tolerance, string unit)
        {
            // For example, an expected 30 fps with tolerance 0.1 accepts 27 to 33 fps, so 26.5 fps
            // fails. An expected value of 0 accepts only exactly 0.
            Validate(output, result, name, $"{measured:0.##} {unit}", $"{expected:0.##} {unit} (tolerance {tolerance:P0})", Math.Abs(measured - expected) <= tolerance * expected);
        }

        private static void Validate(StringBuilder output, TestResult result, string name, string measured, string expected, bool isValid)
        {
            output.AppendLine($"{(isValid ? "SUCCESS" : "FAILURE")}: {name}: measured {measured}, expected {expected}");
            // A passing check never resets the status, so one failure stays for the whole
            // validation.
            if (!isValid)
            {
                result.Status = ResultStatus.Failed;
            }
        }
    }
}
