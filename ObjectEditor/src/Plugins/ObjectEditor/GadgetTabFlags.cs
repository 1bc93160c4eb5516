namespace SolbeTec.Plugins.ObjectEditor
{

}
