namespace SolbeTec.Plugins.ObjectEditor
{
}
