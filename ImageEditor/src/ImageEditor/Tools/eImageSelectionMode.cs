/*
 * Lists three selection modes for image editing tools: replace, add and subtract.
 */
using SolbeTec.GUI;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.Resources;
using Core.CoreOS.Input;

namespace SolbeTec.Plugins.ImageEditor.Tools;

internal enum eImageSelectionMode
{
    Replace,
    Add,
    Subtract,
}
