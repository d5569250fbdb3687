// Stand-in for the legacy Practice Mod (BeetleballPracticeMod): the members that the speedometer reads
// by reflection, and a menu that its key toggles and that draws one box while it is open.
using MelonLoader;
using UnityEngine;

namespace BeetleballPracticeMod
{
    public sealed class PracticeMod
    {
        private readonly MelonPreferences_Category _cat;
        private bool _showMenu;

        public PracticeMod(KeyCode menuKey)
        {
            Instance = this;
            _cat = MelonPreferences.CreateCategory("BeetleballPracticeMod");
            MenuKey = _cat.CreateEntry("MenuKey", KeyCode.F7);
            MenuKey.Value = menuKey;
            _showMenu = true;
        }

        public static PracticeMod Instance { get; private set; }

        public MelonPreferences_Entry<KeyCode> MenuKey { get; }

        public void OnUpdate()
        {
            if (Input.GetKeyDown(MenuKey.Value)) _showMenu = !_showMenu;
        }

        public void OnGUI()
        {
            if (_showMenu) GUI.Box(new Rect(0f, 0f, 400f, 300f), "Practice Mod menu [" + MenuKey.Value + "]");
        }
    }
}
