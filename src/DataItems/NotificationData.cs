namespace AIDesktopTools.DataItems
{
}
