namespace talvivia.utils
{
	/// <summary>
	/// network function support class. include the validation of ip, url and so on. 
	/// </summary>
	public class NetworkHelper
	{
		#region format of URL
		/// <summary>
		/// url in domin name format. Not includes the IP six type, for ip value validation is deferent.
		/// </summary>
		public const string  URLINDOMAINNAMEFOMRAT = @"(lanlabex://\w+\?\w+=\w+)|((http(s)?://)?([\w-]+\.)+(?([^0-9]+)(\w+)|([^0-9]+))(:\d{1,5}){0,1}(/[\w-\.\(\)%=]*)*(\?(([\w-\.\(\)]*=[\w-\.\(\)/?%]*)(&amp;|&))*([\w-\.\(\)]*=[\w-\.\(\)/?%]*))?)";
		/// <summary>
		/// URL IN IP FORMAT
		/// </summary>
		public const string URLINIPFORMAT = @"(http(s)?://)?((\d|[1-9]\d|1\d\d|2[0-4]\d|25[0-5])\.){3}((?(\d{3})(1\d\d|2[0-4]\d|25[0-5])|(?(\d{2})([1-9]\d)|(\d))))(:\d{1,5}){0,1}(/[\w-\.\(\)%=]*)*(\?(([\w-\.\(\)]*=[\w-\.\(\)/?%]*)(&amp;|&))*([\w-\.\(\)]*=[\w-\.\(\)/?%]*))?";
		/// <summary>
		/// TAMALELINK
		/// </summary>
		public const string TAMALELINK = @"lanlabex://\w+\?\w+=\w+";
		#endregion
	}
}
