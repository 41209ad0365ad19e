/*
 * Reads the installed Internet Explorer major version from the local-machine registry.
 */
#define LOG_ERROR

using System;

using Microsoft.Win32;

namespace talvivia.utils
{
	public class IEUtil
	{
		#region IE version
		/// <summary>
		/// Gets InstalledIE Version
		/// </summary>
		/// <returns>default version is "8"</returns>
		public static string InstalledIEVersion
		{
			get
			{
				string keyName = @"SOFTWARE\Microsoft\Internet Explorer\";
				string ieVersion = "8";
				try
				{
					using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, false))
					{
						if (key != null)
						{
                            // svcVersion is preferred over Version, and only the text before the
                            // first dot is kept. "8" is returned when the key or both values are
                            // missing, or when reading throws, in which case the error is logged.
                            object svcVersion = key.GetValue("svcVersion", null) ?? key.GetValue("Version");
						
							if(svcVersion != null)
							{
								ieVersion = svcVersion.ToString();
								int index = ieVersion.IndexOf('.');
								if(index != -1)
								{
									ieVersion = ieVersion.Substring(0, index);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Instance.Error( ex.Message );
				}
				
				return ieVersion;
			}
		}
		#endregion IE version
	}
}
