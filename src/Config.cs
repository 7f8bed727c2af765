/*
 * Holds feature switches and tuning numbers read from JSON by Newtonsoft.Json, with each property
 * bound to a fixed camelCase key through JsonProperty so the C# name can differ from the key.
 */
using Newtonsoft.Json;

namespace CustomTroop
{
    class Config
    {
        /// <summary>
        /// A key absent from the JSON leaves its property at the type default, so every switch here
        /// reads false unless the file sets it.
        /// </summary>
        [JsonProperty("enableCustomUnitWithoutKingdom")]
        public bool EnableCustomUnitWithoutKingdom { get; set; }

        //Transfer

        [JsonProperty("enableTranferToCustomUnit")]
        public bool EnableTranferToCustomUnit { get; set; }

        //Manage Equipment
        [JsonProperty("enableManageEquipment")]
        public bool EnableManageEquipment { get; set; }

        [JsonProperty("enableCraftedEquipment")]
        public bool EnableCraftedEquipment { get; set; }
        
        [JsonProperty("onlyUserInventoryEquipment")]
        public bool OnlyUserInventoryEquipment { get; set; }
        
        /// <summary>
        /// A multiplier missing from the JSON stays at 0, not 1.
        /// </summary>
        [JsonProperty("upgradeCostMultiplier")]
        public float UpgradeCostMultiplier { get; set; }
        
        [JsonProperty("equipmentLimitByUnitTier")]
        public bool EquipmentLimitByUnitTier { get; set; }
        
        //Influence Recruit
        [JsonProperty("enableInfluenceRecruit")]
        public bool EnableInfluenceRecruit { get; set; }

        /// <summary>
        /// Only the attribute string is matched against the JSON, so renaming the property alone
        /// does not change which key is read.
        /// </summary>
        [JsonProperty("recruitRecruitCostMultiplier")]
        public float RecruitRecruitCostMultiplier { get; set; }

        [JsonProperty("recruitNobleCostMultiplier")]
        public float RecruitNobleCostMultiplier { get; set; }

        //Train Unit
        [JsonProperty("enableTrainUnit")]
        public bool EnableTrainUnit { get; set; }

        [JsonProperty("enableTrainingDebug")]
        public bool EnableTrainingDebug { get; set; }

        /// <summary>
        /// The four training times are integers, and a missing key gives 0.
        /// </summary>
        [JsonProperty("trainTimeShort")]
        public int TrainTimeShort { get; set; }

        [JsonProperty("trainTimeMedium")]
        public int TrainTimeMedium { get; set; }

        [JsonProperty("trainTimeLong")]
        public int TrainTimeLong { get; set; }

        [JsonProperty("trainTimeExtra")]
        public int TrainTimeExtra { get; set; }
    }
}
