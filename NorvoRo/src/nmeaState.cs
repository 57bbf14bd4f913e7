namespace NorvoRo
{
	/// <summary>
	/// Per-source NMEA bookkeeping for GpsController.processPacket: when position, DOP and accuracy
	/// were last taken and the rank of the sentence they came from, so a lower-ranked talker does
	/// not override a fresher, better one.
	/// </summary>
	public class nmeaState
	{
		public DateTime m_positionUpdate = DateTime.MinValue;
		public int m_positionSentence = 0;
		public DateTime m_dopUpdate = DateTime.MinValue;
		public int m_dopSentence = 0;
		public DateTime m_accuracyUpdate = DateTime.MinValue;
		public int m_accuracySentence = 0;
		public double verticalAccuracy = 0;     // meters, from GST
		public bool estimatedAccuracy = false;  // true when uncertainty comes from hdop
	}
}
