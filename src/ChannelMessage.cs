	/// <summary>
	/// Abstract base whose subclasses handle channel open, close, data, RTP, feedback, transport
	/// and incoming-tunnel notices. Each instance takes an Id from a shared Interlocked counter: 0
	/// for the first, then 1, 2 and so on.
	/// </summary>
	public abstract class ChannelMessage
	{

		public abstract void OnOpened();

		public abstract void OnClosed();

		public abstract void OnDataReceived(byte[] data);

		public abstract void OnRtpPacketReceived(byte[] data);

		public abstract void OnFeedbackReceived(int feedback);

		public abstract void OnTransportReported(string transport);

		public abstract void OnIncomingTunnel();

		public ChannelMessage()
		{
			this.id = System.Threading.Interlocked.Increment(ref nextId) - 1;
		}

		static ChannelMessage()
		{
		}

		private static int nextId;

		private int id;

		public int Id
		{
			get
			{
				return this.id;
			}
		}
	}
