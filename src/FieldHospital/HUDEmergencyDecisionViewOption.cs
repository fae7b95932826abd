/*
 * Turns one emergency choice option's contents into a tooltip, and lets callers fill placeholders
 * in its description. OnSetup scans the choice contents for icon tags and maps each recognised
 * icon to a localisation key through LookupIconTooltip. It stores those keys in tooltipParts.
 * GetTooltipDescription later joins their localised texts once and caches the result until the
 * next OnSetup. GetTooltipTitle reuses the option header, but only when at least one part was
 * collected.
 */
using Base.GenericEvents;
using System.Collections.Generic;

namespace FieldHospital
{
    public class HUDEmergencyDecisionViewOption : HUDDecisionViewOption, ICustomTooltip
    {
        /// <summary>
        /// Replaces each Key with its Value in list order, each pair working on the output of the
        /// previous one, then writes the result back. An empty list rewrites the text unchanged.
        /// </summary>
        public void Customize(List<KeyValuePair<string, string>> texts)
        {
            string descriptionText = this.description.text;
            foreach (KeyValuePair<string, string> replacement in texts)
            {
                descriptionText = descriptionText.Replace(replacement.Key, replacement.Value);
            }
            this.description.SetText(descriptionText);
        }

        /// <summary>
        /// Cached joined tooltip; null or empty means it must be rebuilt from tooltipParts.
        /// </summary>
        private string tooltip;

        /// <summary>
        /// Localisation keys collected by OnSetup, one per recognised icon occurrence, so a
        /// repeated icon adds its line twice.
        /// </summary>
        private List<string> tooltipParts = new List<string>();

        public string GetTooltipDescription()
        {
            // Built lazily on the first request after OnSetup cleared it, putting each localised
            // line on its own line; for example, keys for Morale and Energy give the morale text,
            // a newline, then the energy text.
            if (string.IsNullOrEmpty(this.tooltip))
            {
                this.tooltip = "";
                foreach (string key in this.tooltipParts)
                {
                    if (this.tooltip.Length > 0)
                    {
                        this.tooltip += "\n";
                    }
                    this.tooltip += Base.GameData.Lang[key];
                }
            }
            return this.tooltip;
        }

        public int GetTooltipTime()
        {
            return 0;
        }

        public string GetTooltipTitle()
        {
            // With no collected parts no title is returned, even when the header has text.
            if (this.tooltipParts.Count == 0)
            {
                return null;
            }
            return this.header.text;
        }

        protected override void OnSetup(ChoicePromptHolder.CommunicateChoiceInfo info)
        {
            base.OnSetup(info);
            // Both caches are reset so a reused option does not keep the tooltip of its previous
            // choice.
            this.tooltip = null;
            this.tooltipParts.Clear();
            int tagIndex = 0;
            int iconEnd;
            // Each pass takes the text after "#Events_" up to the next ">" as the icon name and
            // resumes searching from that ">". For example, "#Events_Morale>" yields "Morale".
            for (; (tagIndex = info.contents.IndexOf("#Events_", tagIndex)) > 0; tagIndex = iconEnd)
            {
                int iconStart = tagIndex + "#Events_".Length;
                iconEnd = info.contents.IndexOf(">", iconStart);
                string tooltipKey = LookupIconTooltip(info.contents.Substring(iconStart, iconEnd - iconStart));
                if (!string.IsNullOrEmpty(tooltipKey))
                {
                    this.tooltipParts.Add(tooltipKey);
                }
            }
            // The medicine hint is added after all icon lines, so when present it is the last
            // tooltip line.
            if (info.contents.Contains("medicine_type"))
            {
                this.tooltipParts.Add("HUD_EventTooltip_Med");
            }
        }

        /// <summary>
        /// Maps an icon name to its tooltip key. "Time" and "SandGlass" share one key, and unknown
        /// names give null, which OnSetup skips.
        /// </summary>
        private static string LookupIconTooltip(string icon)
        {
            string result;
            switch (icon)
            {
                case "Morale":
                    result = "HUD_EventTooltip_Morale";
                    break;
                case "ArrowUp":
                    result = "HUD_EventTooltip_ArrowUp";
                    break;
                case "ArrowDown":
                    result = "HUD_EventTooltip_ArrowDown";
                    break;
                case "SandGlass":
                    result = "HUD_EventTooltip_SandGlass";
                    break;
                case "Energy":
                    result = "HUD_EventTooltip_Energy";
                    break;
                case "ChanceOfSuccess":
                    result = "HUD_EventTooltip_ChanceOfSuccess";
                    break;
                case "Complication":
                    result = "HUD_EventTooltip_Complication";
                    break;
                case "Simplification":
                    result = "HUD_EventTooltip_Simplification";
                    break;
                case "Time":
                    result = "HUD_EventTooltip_SandGlass";
                    break;
                default:
                    result = null;
                    break;
            }
            return result;
        }
    }
}
