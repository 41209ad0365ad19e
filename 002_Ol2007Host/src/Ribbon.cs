/*
 * Ribbon hands Office its custom UI XML by merging the XML fragments that the deployer returns for
 * a ribbon ID, and routes each ribbon callback into a Python engine. For a callback, the control's
 * Tag picks the deployed application whose engine is used, and the callback name joined by "_" to
 * the control's Id names the Python function. The callback's arguments are bound as locals p1, p2,
 * and so on, and a call expression built from those names is evaluated or executed in the engine's
 * default module. Everything goes through Globals.ThisAddIn.Delta, which must hold the deployer
 * before Office calls in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Xml;
using System.Xml.XPath;
using System.Runtime.InteropServices;
using Office = Microsoft.Office.Core;
using IronPython.Hosting;
using talvivia.delta4n;
using talvivia.Ol2007Utils;
using log4net;

namespace Ol2007Host {
	// Informs Office that this class exposes a ribbon
	[ComVisible(true)]
	public class Ribbon  : Office.IRibbonExtensibility {

		private Office.IRibbonUI ribbon;
		/// <summary>
		/// Stays null until GetCustomUI finds Delta, so every log call checks it first.
		/// </summary>
		private ILog mLog = null;
		/// <summary>
		/// Separator for the "application:token" IDs that LoadImage receives.
		/// </summary>
		private string[] mIDSplitter = new string[] { ":" };

		public Ribbon() {
		}

		public string GetCustomUI(string pRibbonID) {

			// If Delta is null, logging is skipped, and the deployer lookup below throws; the
			// catch then turns that into an empty result.
			if (Globals.ThisAddIn.Delta != null) {
				mLog = Globals.ThisAddIn.Delta.Get<ILog>();
			}

			try {
				IDeployer vDeployer = Globals.ThisAddIn.Delta.Get<IDeployer>();

				if (mLog != null) mLog.DebugFormat("Start of GetCustomUI(): ribbonID={0}",
					pRibbonID);

				// Each value in the map must be a string of XML, because the foreach below casts
				// it. A value of another type throws InvalidCastException, which the catch
				// handles.
				Dictionary<string, object> oData = vDeployer.GetAllData(pRibbonID);

				// An empty map means no custom UI for this ribbon ID, and an empty string tells
				// Office there is nothing to add.
				if (oData.Count < 1) {
					if (mLog != null) mLog.Debug("Deployer.GetAllData() returned an empty map");
					return string.Empty;
				}

				// Fragments are added in the dictionary's enumeration order, and the merger's
				// Document holds the combined result.
				CustomUIXmlMerger mg = new CustomUIXmlMerger();
				
				foreach (string v in oData.Values) {
					XmlDocument d = new XmlDocument();
					// One malformed fragment makes LoadXml throw, so the whole ribbon falls back
					// to an empty string rather than a partial merge.
					d.LoadXml(v);
					mg.Add(d);
				}

				string cxml = mg.Document.OuterXml;
				if (mLog != null) mLog.DebugFormat("Returning merged XML: {0}", cxml);

				return cxml;
			} catch (Exception ex) {
				if (mLog != null) mLog.Error(ex);
				return string.Empty;
			}
		}

		public void OnLoad(Office.IRibbonUI ribbonUI) {
			ribbon = ribbonUI;
		}

		public stdole.IPictureDisp LoadImage(string pImageID) {

			// For "MyApp:logo", pair is ["MyApp", "logo"], and "LoadImage(p1)" runs in MyApp's
			// engine with p1 = "logo". Empty segments are dropped, so "MyApp::logo" gives the same
			// result. An ID with no colon leaves a single element, and pair[1] then throws. In
			// "a:b:c", only "b" is used.
			string[] pair = pImageID.Split(mIDSplitter, StringSplitOptions.RemoveEmptyEntries);
			string appName = pair[0];
			string btnIdToken = pair[1];

			// GetDeltaApp returns null for an unknown name, and reading Engine on null throws
			// NullReferenceException.
			IAppAndEngine vApp = GetDeltaApp(appName);

			return Evaluate<stdole.IPictureDisp>(vApp.Engine, "LoadImage", btnIdToken);
		}

		/// <summary>
		/// With Tag "Mail" and Id "btnSend", this evaluates "GetDescription_btnSend(p1)" in the
		/// Mail application's engine, with p1 bound to the control.
		/// </summary>
		public string GetDescription(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetDescription_" + pControl.Id;

			return Evaluate<string>(vApp.Engine, vFnName, pControl);
		}

		public bool GetEnabled(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetEnabled_" + pControl.Id;

			return Evaluate<bool>(vApp.Engine, vFnName, pControl);
		}

		public stdole.IPictureDisp GetImage(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetImage_" + pControl.Id;

			return Evaluate<stdole.IPictureDisp>(vApp.Engine, vFnName, pControl);
		}

		public string GetImageMso(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetImageMso_" + pControl.Id;

			return Evaluate<string>(vApp.Engine, vFnName, pControl);
		}

		public string GetLabel(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetLabel_" + pControl.Id;

			return Evaluate<string>(vApp.Engine, vFnName, pControl);
		}

		public string GetKeytip(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetKeytip_" + pControl.Id;

			return Evaluate<string>(vApp.Engine, vFnName, pControl);
		}

		/// <summary>
		/// EvaluateAs must convert the Python result to the RibbonControlSize enum.
		/// </summary>
		public Office.RibbonControlSize GetSize(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetSize_" + pControl.Id;

			return Evaluate<Office.RibbonControlSize>(vApp.Engine, vFnName, pControl);
		}

		public string GetScreentip(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetScreentip_" + pControl.Id;

			return Evaluate<string>(vApp.Engine, vFnName, pControl);
		}

		public string GetSupertip(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetSupertip_" + pControl.Id;

			return Evaluate<string>(vApp.Engine, vFnName, pControl);
		}

		public bool GetVisible(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetVisible_" + pControl.Id;

			return Evaluate<bool>(vApp.Engine, vFnName, pControl);
		}

		public bool GetShowImage(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetShowImage_" + pControl.Id;

			return Evaluate<bool>(vApp.Engine, vFnName, pControl);
		}

		public bool GetShowLabel(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetShowLabel_" + pControl.Id;

			return Evaluate<bool>(vApp.Engine, vFnName, pControl);
		}

		/// <summary>
		/// Plain button click: the function gets a single argument, the control.
		/// </summary>
		public void OnAction(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "OnAction_" + pControl.Id;

			Execute(vApp.Engine, vFnName, pControl);
		}

		public bool GetPressed(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetPressed_" + pControl.Id;

			return Evaluate<bool>(vApp.Engine, vFnName, pControl);
		}

		/// <summary>
		/// Toggle-button overload: the same "OnAction_" name gets two arguments (control, pressed),
		/// so the Python function must accept the arity that matches its control type.
		/// </summary>
		public void OnAction(Office.IRibbonControl pControl, bool pPressed) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "OnAction_" + pControl.Id;

			Execute(vApp.Engine, vFnName, pControl, pPressed);
		}

		public int GetItemCount(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetItemCount_" + pControl.Id;

			return Evaluate<int>(vApp.Engine, vFnName, pControl);
		}

		/// <summary>
		/// Item callbacks pass the item index as p2; for index 3 the call becomes
		/// "GetItemID_id(p1,p2)" with p2 = 3.
		/// </summary>
		public string GetItemID(Office.IRibbonControl pControl, int pIndex) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetItemID_" + pControl.Id;

			return Evaluate<string>(vApp.Engine, vFnName, pControl, pIndex);
		}

		public stdole.IPictureDisp GetItemImage(Office.IRibbonControl pControl, int pIndex) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetItemImage_" + pControl.Id;

			return Evaluate<stdole.IPictureDisp>(vApp.Engine, vFnName, pControl, pIndex);
		}

		public string GetItemLabel(Office.IRibbonControl pControl, int pIndex) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetItemLabel_" + pControl.Id;

			return Evaluate<string>(vApp.Engine, vFnName, pControl, pIndex);
		}

		public string GetItemScreenTip(Office.IRibbonControl pControl, int pIndex) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetItemScreenTip_" + pControl.Id;

			return Evaluate<string>(vApp.Engine, vFnName, pControl, pIndex);
		}

		public string GetItemSuperTip(Office.IRibbonControl pControl, int pIndex) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetItemSuperTip_" + pControl.Id;

			return Evaluate<string>(vApp.Engine, vFnName, pControl, pIndex);
		}

		public string GetText(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetText_" + pControl.Id;

			return Evaluate<string>(vApp.Engine, vFnName, pControl);
		}

		public void OnChange(Office.IRibbonControl pControl, string pText) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "OnChange_" + pControl.Id;

			Execute(vApp.Engine, vFnName, pControl, pText);
		}

		public string GetSelectedItemID(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetSelectedItemID_" + pControl.Id;

			return Evaluate<string>(vApp.Engine, vFnName, pControl);
		}

		public int GetSelectedItemIndex(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetSelectedItemIndex_" + pControl.Id;

			return Evaluate<int>(vApp.Engine, vFnName, pControl);
		}

		/// <summary>
		/// Gallery and dropdown overload: three arguments, with p2 the selected ID and p3 the
		/// selected index.
		/// </summary>
		public void OnAction(Office.IRibbonControl pControl, string pSelectedId, int pSelectedIndex) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "OnAction_" + pControl.Id;

			Execute(vApp.Engine, vFnName, pControl, pSelectedId, pSelectedIndex);
		}

		public string GetContent(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetContent_" + pControl.Id;

			return Evaluate<string>(vApp.Engine, vFnName, pControl);
		}

		public int GetItemHeight(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetItemHeight_" + pControl.Id;

			return Evaluate<int>(vApp.Engine, vFnName, pControl);
		}

		public int GetItemWidth(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetItemWidth_" + pControl.Id;

			return Evaluate<int>(vApp.Engine, vFnName, pControl);
		}

		public string GetTitle(Office.IRibbonControl pControl) {

			IAppAndEngine vApp = GetDeltaApp(pControl.Tag);
			string vFnName = "GetTitle_" + pControl.Id;

			return Evaluate<string>(vApp.Engine, vFnName, pControl);
		}

		/// <summary>
		/// Runs a linear search on every callback, asking the deployer for the application list
		/// each time. The first application whose ID is equal to pID, compared with string.Equals
		/// and case-sensitive, wins. It returns null when nothing matches, and a null pID throws at
		/// Equals.
		/// </summary>
		private IAppAndEngine GetDeltaApp(string pID) {

			IEnumerator<IAppAndEngine> i = Globals.ThisAddIn.Delta.Get<IDeployer>().GetDeltaApplications().GetEnumerator();

			while (i.MoveNext()) {
				IAppAndEngine vAppEng = i.Current;

				if (pID.Equals(vAppEng.Application.ID)) {
					return vAppEng;
				}
			}

			return null;
		}

		/// <summary>
		/// Functions must be defined in the engine's DefaultModule, because the expression is
		/// evaluated there with only the p-named locals added. EvaluateAs converts the result to T.
		/// </summary>
		internal static T Evaluate<T>(PythonEngine pEngine, string pFnName, params object[] pArgs) {

			const string vVarBase = "p";
			// The locals and the expression both use the same base "p", so each name in the call
			// matches a bound local.
			IDictionary<string, object> locals = CreateLocals(pArgs, vVarBase);
			string expr = CreateExpression(pFnName, pArgs.Length, vVarBase);

			return pEngine.EvaluateAs<T>(expr, pEngine.DefaultModule, locals);
		}

		/// <summary>
		/// Like Evaluate, but the function's return value is discarded.
		/// </summary>
		internal static void Execute(PythonEngine pEngine, string pFnName, params object[] pArgs) {

			const string vVarBase = "p";
			IDictionary<string, object> locals = CreateLocals(pArgs, vVarBase);
			// locals.Count equals pArgs.Length, because CreateLocals adds exactly one entry per
			// argument.
			string expr = CreateExpression(pFnName, locals.Count, vVarBase);

			pEngine.Execute(expr, pEngine.DefaultModule, locals);
		}

		internal static IDictionary<string, object> CreateLocals(Object[] pArgs, string pVarBase) {

			Dictionary<string, object> values = new Dictionary<string, object>();
			int i = 0;

			foreach (Object o in pArgs) {
				// The counter is incremented before use, so names start at p1, matching
				// CreateExpression's (i + 1). The names are unique, so Add never hits a duplicate
				// key.
				i++;
				string varname = pVarBase + i.ToString();
				values.Add(varname, o);
			}

			return values;
		}

		internal static string CreateExpression(string pFnName, int pVarCount, string pVarBase) {

			StringBuilder sb = new StringBuilder();

			sb.Append(pFnName);
			sb.Append("(");

			// With pVarCount 0 the result is "fn()". With 2 it is "fn(p1,p2)", with commas only
			// between names and no spaces.
			for (int i = 0; i < pVarCount; i++) {
				string varname = pVarBase + (i + 1).ToString();
				sb.Append(varname);

				if (i < (pVarCount - 1))
					sb.Append(",");
			}

			sb.Append(")");

			return sb.ToString();
		}
	}
}
