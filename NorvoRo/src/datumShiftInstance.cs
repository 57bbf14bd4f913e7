namespace NorvoRo
{
	/// <summary>
	/// The datum offset last taken from the grid file, with the fix it was computed for. The
	/// default instance matches no fix.
	/// </summary>
	public class datumShiftInstance
	{
		// Fixes closer than this (degrees) to the cached one reuse its offset
		const double NEAR = 0.001;

		bool m_valid = false;
		double m_lat, m_lon;
		public double dlat = 0;
		public double dlon = 0;

		public datumShiftInstance()
		{
		}

		public datumShiftInstance(double lat, double lon, double nad83Lat, double nad83Lon)
		{
			m_valid = true;
			m_lat = lat;
			m_lon = lon;
			dlat = nad83Lat - lat;
			dlon = nad83Lon - lon;
		}

		public bool isSame(double lat, double lon)
		{
			return m_valid && Math.Abs(lat - m_lat) < NEAR && Math.Abs(lon - m_lon) < NEAR;
		}
	}
}
