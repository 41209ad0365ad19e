namespace talvivia.delta4n.gui
{
  // http://msdn.microsoft.com/en-us/library/bb306106.aspx
  public delegate void VoidDelegate();
}
