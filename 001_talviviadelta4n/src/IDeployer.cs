using System;
using System.Collections.Generic;
using talvivia.schema.delta;

namespace talvivia.delta4n
{
	/// <summary>
	/// Manages the deployed apps and their data.  Listeners are notified
	/// through UpdateComplete when an update has finished.
	/// </summary>
	public interface IDeployer
	{
		event EventHandler<UpdateCompleteEventArgs> UpdateComplete;

		void        Start();
		void        Stop();

		/// <summary>
		/// Items are stored per data category and keyed by app ID.
		/// </summary>
		void        AddData(string pDataCategory, string pAppID, object pItem);
		void        RemoveData(string pDataCategory, string pAppID);
	  Dictionary<string, object> GetAllData(string pDataCategory);
		object      GetData(string pDataCategory, string pAppID);

		/// <summary>
		/// The apps that are excluded from deployment.
		/// </summary>
		List<talvivia.schema.delta.TSSDeltaApp> GetBlackList();
		List<IAppAndEngine>                           GetDeltaApplications();
  }
}
