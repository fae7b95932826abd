/*
 * Shows the first player's average morale in a fixed percentage label each time the panel is
 * enabled. The label lives in a StringBuilder created in Awake and overwritten in place, which
 * works because Unity runs Awake before OnEnable.
 */
using Base;
using System.Text;
using TMPro;
using UnityEngine;

namespace FieldHospital
{
    public class HUDMoraleDetails : MonoBehaviour
    {
        private static readonly string MetaParam = "avgMorale";
        private static readonly string MoraleLevelLabel = "Morale level: XX%";

        [SerializeField] private GameObject permanentHeader = default;
        [SerializeField] private GameObject permanentValues = default;

        [SerializeField] private GameObject temporaryHeader = default;
        [SerializeField] private GameObject temporaryValues = default;

        [SerializeField] private TMP_Text permanentInfo = default;
        [SerializeField] private TMP_Text temporaryInfo = default;
        [SerializeField] private TMP_Text moraleLevel = default;

        private StringBuilder temporaryBuilder;
        private StringBuilder permanentBuilder;
        private StringBuilder moraleBuilder;

        private void Awake()
        {
            temporaryBuilder = new StringBuilder();
            permanentBuilder = new StringBuilder();
            // Starts as the full label, so the value can be written into its tail.
            moraleBuilder = new StringBuilder(MoraleLevelLabel);
        }

        private void RefreshValues()
        {
            var moraleBalance = Singleton<GameData>.Instance["Units_Effects_Morale"];
            foreach (var row in moraleBalance.Keys) {
                var data = moraleBalance[row];
            }
        }


        private void OnEnable()
        {
            RefreshMoraleLevel();
        }

        private void RefreshMoraleLevel()
        {
            // With no player there is nothing to read, and the label keeps its previous text.
            if (PlayersManager.PlayersCount <= 0) {
                return;
            }

            var player = PlayersManager.GetPlayerAgent(0) as PlayerAgent;
            int moraleValue = player.Metadata[MetaParam];
            // The range counts back from the label's end: positions 14 to 16 of its 17 characters.
            TextUtility.FillIntToStringBuilder(
                moraleBuilder, moraleValue, 
                MoraleLevelLabel.Length - 3, MoraleLevelLabel.Length - 1, true);
            moraleLevel.SetText(moraleBuilder);
        }
    }
}
