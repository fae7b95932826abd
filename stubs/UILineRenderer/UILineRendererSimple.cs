// Stand-in for UILineRendererSimple (a UI line-drawing graphic from an outside UI asset, in the global namespace): holds its colour and width, nothing is drawn.
using UnityEngine.UI;

public class UILineRendererSimple : MaskableGraphic
{
    public float width = 1f;
}
