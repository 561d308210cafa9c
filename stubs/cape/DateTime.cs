// Stands in for the outside library cape, which no registry serves: DateTime, on top of .NET's.
namespace cape
{
	public class DateTime
	{
		System.DateTime value;

		public static DateTime forNow()
		{
			var v = new DateTime();
			v.value = System.DateTime.Now;
			return v;
		}

		/// <summary>
		/// YYYYMMDD for '\0'; any other character separates year, month and day.
		/// </summary>
		public string toStringDate(char delim)
		{
			string d = delim == '\0' ? "" : delim.ToString();
			return value.ToString("yyyy'"+d+"'MM'"+d+"'dd", System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
