namespace ExtensionTests.Video
{
    using Genetec.UnitCertificationTool.CertificationTestEngine.Decoding;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Samples the recorder until frame rate, GOP size and bit rate have all stayed within their
    /// margins over a sliding window of samples.
    /// </summary>
    public sealed class StreamStabilityValidator
    {
        private StreamInformationRecorder m_recorder;
        private List<StreamValueStabilityValidator> m_validators;

        /// <summary>
        /// How much time is necessary for the stream to be within the defined margins to be considered stable.
        /// </summary>
        public TimeSpan TimeToStabilize { get; private set; }
        /// <summary>
        /// The last recorded stabilized stream information.
        /// </summary>
        public StreamInformation StabilizedStreamInformation { get; private set; }

        public StreamStabilityValidator(StreamInformationRecorder recorder)
        {
            this.m_validators = new List<StreamValueStabilityValidator>();
            this.m_recorder = recorder;
        }

        /// <summary>
        /// Waits for stream to stabilize within the defined stability duration.
        /// The initialStreamInformationParameters should contains all the necessary information to determine stability.
        /// </summary>
        /// <returns>True if the stream is defined as stabilized within the timeout and stability duration provided, false otherwise.</returns>
        public bool WaitForStreamToStabilize(int timeout, int stabilityDuration, int sampleInterval, Dictionary<StreamStabilityValues, double> margins, CancellationToken cancellationToken)
        {
            // If there is no sampleInterval we set the default to 2, this will allow 1 second tolerance on the stability duration.
            int numberOfStreamValuesNeeded = 2;
            if (sampleInterval != 0)
            {
                // Calculate the number of streamValues needed to compare one at the beginning of stability Duration and one at the end
                // If default number of stream value need is more than 2, this will result in more tolerance on the stability duration to allow for faster sample rate.
                numberOfStreamValuesNeeded = Math.Max(stabilityDuration / sampleInterval, 2);
            }

            // Rebuilds the validators, discarding samples from any earlier call. margins must
            // contain all three keys, or the dictionary lookup throws KeyNotFoundException.
            this.InitValidators(numberOfStreamValuesNeeded, margins);

            bool stabilized = false;
            DateTime startTime = DateTime.Now;
            // The loop counter holds elapsed milliseconds, not an iteration count. With timeout <=
            // 0 no sample is taken, the method returns false, and StabilizedStreamInformation
            // keeps its previous value.
            for (int i = 0; i < timeout && !stabilized; i = (int)(DateTime.Now - startTime).TotalMilliseconds)
            {
                // WaitOne returns early on cancellation, so the following throw happens without
                // waiting out the interval. In that case TimeToStabilize is left unchanged. With a
                // sampleInterval of 0, samples are taken back to back.
                cancellationToken.WaitHandle.WaitOne(sampleInterval);
                cancellationToken.ThrowIfCancellationRequested();

                // Updated on every sample, so after a false return this holds the last sample, not
                // a stable one.
                this.StabilizedStreamInformation = this.m_recorder.RecordStreamInformation();
                this.m_validators.ForEach(validator => validator.MeasureStreamValue(this.StabilizedStreamInformation));
                stabilized = this.m_validators.All(validator => validator.IsStable());
            }

            this.TimeToStabilize = DateTime.Now - startTime;

            return stabilized;
        }

        /// <summary>
        /// Returns the list of stream value unstable.
        /// </summary>
        /// <returns></returns>
        public List<StreamValueStabilityValidator> GetUnstableValidators()
        {
            return (from v in this.m_validators
                    where v.IsStable() == false
                    select v).ToList<StreamValueStabilityValidator>();
        }

        /// <summary>
        /// Initialize the stream value validator list according to the received amount of stream value needed for OK tolerance.
        /// </summary>
        /// <param name="streamValueNeeded"></param>
        private void InitValidators(int streamValueNeeded, Dictionary<StreamStabilityValues, double> margins)
        {
            this.m_validators.Clear();

            this.m_validators.Add(new StreamValueStabilityValidator(StreamStabilityValues.FrameRate, streamValueNeeded, margins[StreamStabilityValues.FrameRate], (stream => { return stream.GetFrameRate(); })));
            this.m_validators.Add(new StreamValueStabilityValidator(StreamStabilityValues.GopSize, streamValueNeeded, margins[StreamStabilityValues.GopSize], (stream => { return stream.GetGopSize(); })));
            this.m_validators.Add(new StreamValueStabilityValidator(StreamStabilityValues.BitRate, streamValueNeeded, margins[StreamStabilityValues.BitRate], (stream => { return stream.GetBitRate(); })));
        }
    }

    /// <summary>
    /// Validator for a specific value of the stream information.
    /// </summary>
    public class StreamValueStabilityValidator
    {
        /// <summary>
        /// Function to get the desired value in the stream information
        /// </summary>
        private readonly Func<StreamInformation, double> GetStreamValue;

        /// <summary>
        /// Amount of value stream needed for the tolerance window.
        /// We probably want it the highest as possible given the amount of time we want to wait for the stabilization of the stream.
        /// (probably around 2 * amount of time to stabilized)
        /// </summary>
        private readonly int m_numberOfStreamValuesNeeded;

        /// <summary>
        /// The allowed relative error from the fps value
        /// </summary>
        private readonly double m_relativeErrorMargin;

        /// <summary>
        /// This is the list of values that is used to determine if the FPS is stabilized.
        /// </summary>
        private Queue<double> m_streamValues;

        public double MaxValue
        {
            get
            {
                // Returns 0 for an empty window. Non-positive samples are never enqueued, so 0
                // here always means "no samples".
                return this.m_streamValues.Any() ? this.m_streamValues.Max() : 0.0;
            }
        }
        public double MinValue
        {
            get
            {
                return this.m_streamValues.Any() ? this.m_streamValues.Min() : 0.0;
            }
        }
        public StreamStabilityValues ValueTested { get; }
        public double Variation
        {
            get
            {
                // MinValue is 0 only when the window is empty, so an empty window reports no
                // variation.
                if (this.MinValue == 0) // prevent division by 0
                {
                    return 0;
                }

                // Relative spread over the window. For example, a minimum of 30 and a maximum of
                // 33 give a variation of 0.1.
                return (this.MaxValue - this.MinValue) / this.MinValue;
            }
        }

        public StreamValueStabilityValidator(StreamStabilityValues valueTested, int streamValueNeeded, double margin, Func<StreamInformation, double> streamValueGetter)
        {
            this.ValueTested = valueTested;
            this.m_streamValues = new Queue<double>();
            this.m_numberOfStreamValuesNeeded = streamValueNeeded;
            this.m_relativeErrorMargin = margin;
            this.GetStreamValue = streamValueGetter;
        }

        /// <summary>
        /// Return true if the validator contains the number of stream value needed and they are all within the margins.
        /// </summary>
        /// <returns></returns>
        public bool IsStable()
        {
            // Requires a full window, so a stream is never stable before N consecutive valid
            // samples. Compares the maximum against the minimum: with a margin of 0.1, values of
            // 30 and 32 pass because 2 <= 3, while 30 and 34 fail.
            return this.m_streamValues.Count == this.m_numberOfStreamValuesNeeded &&
                this.IsWithinMargin(this.MaxValue, this.MinValue);
        }

        public void MeasureStreamValue(StreamInformation stream)
        {
            // Drops the oldest sample before adding, which keeps the window at most N long. It is
            // a sliding window of the latest N samples.
            if (this.m_streamValues.Count == this.m_numberOfStreamValuesNeeded)
            {
                this.m_streamValues.Dequeue();
            }

            var m = this.GetStreamValue(stream);
            // A zero or negative reading resets the window, so stability requires N consecutive
            // positive readings.
            if (m > 0)
            {
                this.m_streamValues.Enqueue(m);
            }
            else
            {
                // Cannot get a valid data, empty the enqueue to prevent false positive.
                this.m_streamValues.Clear();
            }
        }

        /// <summary>
        /// Within margin = no error (|Value-bound| &lt;= relative error margin * bound)
        /// </summary>
        /// <param name="value"></param>
        /// <param name="bound"></param>
        /// <returns></returns>
        private bool IsWithinMargin(double value, double bound)
        {
            // Passing the minimum as the bound means the spread is measured relative to the
            // smallest sample.
            return Math.Abs((value - bound)) <= m_relativeErrorMargin * bound;
        }
    }
}
