// Stand-in for the PropEditor add-on's plug-in; its registration methods are in ContentTools.cs.
using BepInEx;

namespace PropEditor
{
    [BepInPlugin("PropEditorMOD", "PropEditor", "1.0.0")]
    public class PropEditorPlugin : BaseUnityPlugin { }
}
