using Base.GenericEvents;
using System.Collections.Generic;

namespace FieldHospital
{
    public class HUDEmergencyDecisionViewOption : HUDDecisionViewOption, ICustomTooltip
    {
        public void Customize(List<KeyValuePair<string, string>> texts)
        {
            string text = this.description.text;
            foreach (KeyValuePair<string, string> keyValuePair in texts)
            {
                text = text.Replace(keyValuePair.Key, keyValuePair.Value);
            }
            this.description.SetText(text);
        }

        private string tooltip;

        private List<string> tooltipParts = new List<string>();

        public string GetTooltipDescription()
        {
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
            if (this.tooltipParts.Count == 0)
            {
                return null;
            }
            return this.header.text;
        }

        protected override void OnSetup(ChoicePromptHolder.CommunicateChoiceInfo info)
        {
            base.OnSetup(info);
            this.tooltip = null;
            this.tooltipParts.Clear();
            int num = 0;
            int num3;
            for (; (num = info.contents.IndexOf("#Events_", num)) > 0; num = num3)
            {
                int num2 = num + "#Events_".Length;
                num3 = info.contents.IndexOf(">", num2);
                string text = LookupIconTooltip(info.contents.Substring(num2, num3 - num2));
                if (!string.IsNullOrEmpty(text))
                {
                    this.tooltipParts.Add(text);
                }
            }
            if (info.contents.Contains("medicine_type"))
            {
                this.tooltipParts.Add("HUD_EventTooltip_Med");
            }
        }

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
