/*
 * Holds materials made for each texture sheet and destroys them when its GameObject is destroyed;
 * materials already destroyed compare equal to null and are skipped.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GungeonOnline
{
    // Materials made per texture sheet, owned by the object this sits on and
    // destroyed with it.
    public class SheetMaterials : MonoBehaviour
    {
        public readonly Dictionary<Texture, Material> BySheet = new Dictionary<Texture, Material>();
        void OnDestroy()
        {
            foreach (Material m in BySheet.Values) if (m != null) Destroy(m);
            BySheet.Clear();
        }
    }
}
