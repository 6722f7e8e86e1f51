	public abstract class ChannelMessage
	{

		public abstract void Open();

		public abstract void Start();

		public abstract void SendBytes(byte[] a_Response);

		public abstract void ReceiveBytes(byte[] a_Response);

		public abstract void SetTimeout(int a_errorCode);

		public abstract void SendText(string a_Message);

		public abstract void Close();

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
