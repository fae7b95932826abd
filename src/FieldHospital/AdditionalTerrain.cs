using UnityEngine;
using UnityEngine.InputSystem;
using Base;
using Melravex.RtsTerrain;

namespace FieldHospital
{
    /// <summary>
    /// Prostý skript obsahující odkaz na Config se speciálně upravenými nastaveními Terénu.
    /// </summary>
    public class AdditionalTerrain : MonoBehaviour
    {
        [SerializeField] private TerrainProfileConfig _config;
        private Terrain _terrain;

        private void Awake()
        {
            _terrain = GetComponent<Terrain>();
            // Without an assigned config the terrain keeps its own settings; LoadConfig receives
            // the Terrain on this object.
            if (_config)
                _config.LoadConfig(_terrain);
        }
    }
}
