/*
 * Declares a callback type for menu actions on lists of quick access nodes, and an enum of custom
 * node kinds.
 */
namespace SolbeTec.Plugins.AssetBrowser;
public delegate void QAMenuMethod(List<QuickAccessNode> _nodes);

public enum eCustomNodeId
{
    Default,
    QARoot,
    QARecent,
    QAFavourites,

    QARoomOrderRoot,
    QARoomOrderChild,
    QAFilterRoot,
    QAFilterNode,
    QATagRoot,
    QATagChild,
    QARoomInheritanceNode,
    QAOptionsRoot,
    QAOptionsNode,
    QAPrefabs,
}
