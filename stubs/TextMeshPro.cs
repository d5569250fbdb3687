// Stand-in for TextMeshPro's font asset (Il2CppTMPro), through which the game may carry its font.
using UnityEngine;

namespace Il2CppTMPro
{
    public sealed class TMP_FontAsset : Object
    {
        public Font sourceFontFile { get; set; }
    }
}
