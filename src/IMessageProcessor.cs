namespace PelraLin
{
	/// <summary>
	///     Processes HI messages that are in the HI database cache
	/// </summary>
	public interface IMessageProcessor
	{
		/// <summary>
		///     Read from the app config file
		/// </summary>
		void ReadTimerConfigValues();
		
		/// <summary>
		/// Returns seconds; convert before passing it to a timer that expects milliseconds.
		/// </summary>
		int TimerIntervalInSeconds();

	    /// <summary>
	    ///     Processes pending messages
	    /// </summary>
	    void ProcessMessages();
	}
}
