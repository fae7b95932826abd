/*
 * Graveyard personnel card view that adds nothing to HUDCardPersonelView.
 */
using UnityEngine;
namespace FieldHospital
{
    public class HUDGraveyardPersonelView : HUDCardPersonelView
    {
    }
}
