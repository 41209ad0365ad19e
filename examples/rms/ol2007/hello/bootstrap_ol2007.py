# Example app for the Ol2007Host add-in: a group on the Mail tab with a button whose label comes
# from Python and a button that opens the Python console on this app's engine.
from talvivia.delta4n import IDeployer, Common

RIBBON_ID = "Microsoft.Outlook.Explorer"

CUSTOM_UI = """<customUI xmlns="http://schemas.microsoft.com/office/2006/01/customui">
  <ribbon>
    <tabs>
      <tab idMso="TabMail">
        <group id="grpHello" label="Hello app">
          <button id="btnHello" tag="{0}" getLabel="GetLabel" onAction="OnAction" />
          <button id="btnConsole" tag="{0}" label="Python console" onAction="OnAction" />
        </group>
      </tab>
    </tabs>
  </ribbon>
</customUI>""".format(t_app_info.ID)

def deploy():
    t_host.Delta.Get[IDeployer]().AddData(RIBBON_ID, t_app_info.ID, CUSTOM_UI)
    t_logger.Info("hello: deployed")

def undeploy():
    t_host.Delta.Get[IDeployer]().RemoveData(RIBBON_ID, t_app_info.ID)
    t_logger.Info("hello: undeployed")

def GetLabel_btnHello(control):
    return "Hello from Python"

def OnAction_btnHello(control):
    t_logger.Info("hello: " + control.Id + " clicked")

def OnAction_btnConsole(control):
    Common.CreateConsole(t_this_engine).Show()
