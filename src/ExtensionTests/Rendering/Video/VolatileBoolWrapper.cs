namespace ExtensionTests.Rendering.Video
{
	//
	// Useful class to set and unset a single bit across threads.
	//
	public class VolatileBoolWrapper
	{
		/// <summary>
		/// volatile makes writes visible to other threads; read-then-write sequences aren't atomic.
		/// </summary>
		private volatile bool value = false;

		public VolatileBoolWrapper()
		{
		}

		public void Set()
		{
			this.value = true;
		}

		public void Unset()
		{
			this.value = false;
		}

		public bool IsSet()
		{
			return this.value;
		}
	}
}
