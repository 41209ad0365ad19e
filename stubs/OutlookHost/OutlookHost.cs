// Plain stand-in for Outlook as the host of the Ol2007Host add-in: on a UI thread with a WinForms
// message loop it creates ThisAddIn, makes VSTO's start-up calls, asks for IRibbonExtensibility,
// prints the merged ribbon XML of "Microsoft.Outlook.Explorer" and the answer of each get-callback
// the XML names, then clicks each control id read from standard input (its onAction callback).
// End of input shuts the add-in down.
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Outlook;
using Ol2007Host;

namespace OutlookHostStandIn
{
    public class Program : IServiceProvider, Microsoft.Office.Interop.Outlook.Application
    {
        public const string RIBBON_ID = "Microsoft.Outlook.Explorer";

        private readonly Control mUI = new Control();
        private ThisAddIn mAddIn;
        private IRibbonExtensibility mRibbon;
        private XmlDocument mCustomUI = new XmlDocument();

        [STAThread]
        public static int Main(string[] pArgs)
        {
            Program host = new Program();
            host.mUI.CreateControl();
            IntPtr handle = host.mUI.Handle;
            ApplicationContext context = new ApplicationContext();
            host.mUI.BeginInvoke(new MethodInvoker(delegate {
                host.Start();
                new Thread(delegate() { host.ReadClicks(context); }) { IsBackground = true }.Start();
            }));
            Application.Run(context);
            return 0;
        }

        public object GetService(Type pServiceType)
        {
            return pServiceType == typeof(Microsoft.Office.Interop.Outlook.Application) ? this : null;
        }

        private void Start()
        {
            mAddIn = new ThisAddIn(new Factory(), this);
            mAddIn.HostStartup();
            mRibbon = (IRibbonExtensibility)mAddIn.HostRequestService(typeof(IRibbonExtensibility).GUID);
            string xml = mRibbon.GetCustomUI(RIBBON_ID);
            Console.WriteLine("== GetCustomUI(" + RIBBON_ID + ")");
            Console.WriteLine(xml);
            if (xml.Length > 0)
            {
                mCustomUI.LoadXml(xml);
            }
            Console.WriteLine("== get-callbacks");
            // Only elements that carry both an id and a tag get their get-callbacks called, once
            // each. Office calls them for any control that names one.
            foreach (XmlElement control in mCustomUI.SelectNodes("//*[@id and @tag]"))
            {
                foreach (XmlAttribute attribute in control.Attributes)
                {
                    if (attribute.Name.StartsWith("get"))
                    {
                        Console.WriteLine(control.GetAttribute("id") + " " + attribute.Name + " = " + Call(control, attribute.Value));
                    }
                }
            }
            Console.WriteLine("== clicks: type control ids, one a line; end of input shuts down");
        }

        private void ReadClicks(ApplicationContext pContext)
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string id = line.Trim();
                mUI.Invoke(new MethodInvoker(delegate { Click(id); }));
            }
            mUI.Invoke(new MethodInvoker(delegate {
                mAddIn.HostShutdown();
                Console.WriteLine("== shut down");
                pContext.ExitThread();
            }));
        }

        private void Click(string pID)
        {
            XmlElement control = (XmlElement)mCustomUI.SelectSingleNode("//*[@id='" + pID.Replace("'", "") + "']");
            if (control == null || !control.HasAttribute("onAction"))
            {
                Console.WriteLine("click " + pID + ": no such control with onAction");
                return;
            }
            Console.WriteLine("click " + pID + ": " + Call(control, control.GetAttribute("onAction")));
        }

        /// <summary>
        /// Calls the ribbon's callback with the arguments Office passes for the control's kind.
        /// </summary>
        private string Call(XmlElement pControl, string pCallback)
        {
            HostControl control = new HostControl(pControl.GetAttribute("id"), pControl.GetAttribute("tag"));
            object[] args;
            // Office passes a control's real state. This host always passes pressed = true to a
            // toggle button's OnAction, item id "item0" and index 0 to a gallery's or drop-down's
            // OnAction, and index 0 to each GetItem callback that takes an index.
            if (pControl.LocalName == "toggleButton" && pCallback == "OnAction")
                args = new object[] { control, true };
            else if ((pControl.LocalName == "gallery" || pControl.LocalName == "dropDown") && pCallback == "OnAction")
                args = new object[] { control, "item0", 0 };
            else if (pCallback.StartsWith("GetItem") && pCallback != "GetItemCount" && pCallback != "GetItemHeight" && pCallback != "GetItemWidth")
                args = new object[] { control, 0 };
            else
                args = new object[] { control };
            Type[] types = Array.ConvertAll(args, delegate(object pArg) { return pArg is HostControl ? typeof(IRibbonControl) : pArg.GetType(); });
            MethodInfo method = mRibbon.GetType().GetMethod(pCallback, types);
            if (method == null)
                return "no callback " + pCallback;
            try
            {
                object result = method.Invoke(mRibbon, args);
                return method.ReturnType == typeof(void) ? "done" : Convert.ToString(result);
            }
            catch (TargetInvocationException e)
            {
                return "error: " + e.InnerException.Message;
            }
        }
    }

    public class HostControl : IRibbonControl
    {
        private readonly string mId;
        private readonly string mTag;

        public HostControl(string pId, string pTag)
        {
            mId = pId;
            mTag = pTag;
        }

        public string Id { get { return mId; } }
        public string Tag { get { return mTag; } }
        /// <summary>
        /// Office gives the window holding the ribbon, an Explorer or Inspector, as Context. This
        /// host always gives null.
        /// </summary>
        public object Context { get { return null; } }
    }
}
