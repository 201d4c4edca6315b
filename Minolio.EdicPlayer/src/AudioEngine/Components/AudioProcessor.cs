/*
 * Base for processors in the chain: holds an Enable flag that can be locked, a ProcessedData
 * event, and virtual ProcessData and Reset that do nothing here.
 */
namespace Minolio.EdicPlayer.AudioEngine.Components
{
    internal abstract class AudioProcessor : AudioComponent
    {
        /// <summary>
        /// While this is true, assignments to Enable are ignored, so the current state stays fixed.
        /// </summary>
        public bool DisableControlling;

        private bool enable;

        public bool Enable
        {
            get
            {
                return enable;
            }
            set
            {
                if (!DisableControlling)
                    enable = value;
            }
        }

        public event Handlers.StreamDataHandler ProcessedData;

        public AudioProcessor(AudioInfo info, AudioStream audioStream) : base(info, audioStream)
        {
        }

        protected virtual void OnProcessedData(float[] data, int dataLength, long streamPosition)
        {
            if (ProcessedData != null)
                ProcessedData(data, dataLength, streamPosition);
        }

        public virtual void ProcessData(float[] data, int dataLength, long streamPosition)
        {
        }

        public virtual void Reset()
        {
        }
    }
}
