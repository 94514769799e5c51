// Stand-in for Office core (Microsoft.Office.Core): the enums the add-in and the Word stand-in use.
namespace Microsoft.Office.Core
{
    public enum MsoTriState { msoTrue = -1, msoFalse = 0 }

    public enum MsoPresetTextEffect { msoTextEffect1 = 0 }
}
