// Stand-in for EPOOutline (Easy Performant Outline): an outlined object's parameters are held, nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

namespace EPOOutline
{
    public class SerializedPass
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public void SetColor(int hash, Color color)
        {
            colors[hash] = color;
        }

        public Color GetColor(int hash)
        {
            return colors.TryGetValue(hash, out Color color) ? color : default(Color);
        }
    }

    public class OutlineProperties
    {
        public bool Enabled = true;
        public Color Color = Color.yellow;
        public SerializedPass FillPass = new SerializedPass();
    }

    public class Outlinable : MonoBehaviour
    {
        public OutlineProperties OutlineParameters = new OutlineProperties();
        public OutlineProperties FrontParameters = new OutlineProperties();
        public OutlineProperties BackParameters = new OutlineProperties();
    }
}
