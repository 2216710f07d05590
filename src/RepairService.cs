using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace PBZSaveTool
{
    public sealed class RepairAnalysis
    {
        public RepairState State { get; set; }
        public bool CanRepair { get { return State == RepairState.NeedsRepair; } }
        public string Message { get; set; }
    }

    public sealed class SlotSummary
    {
        public string Area { get; set; }
        public string SaveTime { get; set; }
    }

    /// <summary>
    /// A progress slot is one JSON object: its area, its save time, the ids of the finished
    /// dialogues and the ids of the picked-up items. The bracer needs every prerequisite dialogue
    /// before the grave offers it.
    /// </summary>
    public static class RepairService
    {
        public const string AreaKey = "Area";
        public const string SaveTimeKey = "SaveTime";
        public const string FinishedDialoguesKey = "FinishedDialogues";
        public const string PickedUpItemsKey = "PickedUpItems";
        public const string BracerItemId = "Item_StoneBracer";
        public static readonly string[] PrerequisiteDialogueIds = { "Dlg_Xigu_AxeBoss_Rumor", "Dlg_Xigu_BellDoor_Grave" };

        /// <summary>
        /// The pickup is checked first, then the dialogues. Only NeedsRepair can be written, and it
        /// needs both lists to be present.
        /// </summary>
        public static RepairAnalysis Analyze(string slotJson)
        {
            Dictionary<string, object> slot = ParseObject(slotJson);
            object[] picked = List(slot, PickedUpItemsKey);
            object[] finished = List(slot, FinishedDialoguesKey);
            if (picked != null && Array.IndexOf(picked, BracerItemId) >= 0)
                return new RepairAnalysis { State = RepairState.AlreadyCollected, Message = "该进度已经领取坚岩护腕，无需修复。" };
            if (finished != null && Missing(finished).Count == 0)
                return new RepairAnalysis { State = RepairState.AlreadyEligible, Message = "该进度已满足前置条件，请直接回坟包选择“仔细查探坟墓”，无需写入。" };
            if (finished != null && picked != null)
                return new RepairAnalysis { State = RepairState.NeedsRepair, Message = "缺少 " + Missing(finished).Count + " 条前置对话，可以补写。" };
            return new RepairAnalysis { State = RepairState.Unsupported, Message = "该进度的数据结构与本工具识别的不一致，为避免损坏存档，不会写入。" };
        }

        /// <summary>
        /// Missing keys give empty strings, so an odd slot still shows its summary.
        /// </summary>
        public static SlotSummary GetSlotSummary(string slotJson)
        {
            Dictionary<string, object> slot = ParseObject(slotJson);
            return new SlotSummary { Area = Text(slot, AreaKey), SaveTime = Text(slot, SaveTimeKey) };
        }

        /// <summary>
        /// Appends only the missing dialogue ids; every other value of the slot stays as it was. Only
        /// for a slot that Analyze finds NeedsRepair.
        /// </summary>
        public static string Repair(string slotJson)
        {
            Dictionary<string, object> slot = ParseObject(slotJson);
            List<object> finished = new List<object>(List(slot, FinishedDialoguesKey));
            foreach (string id in Missing(finished.ToArray())) finished.Add(id);
            slot[FinishedDialoguesKey] = finished;
            return Serializer().Serialize(slot);
        }

        /// <summary>
        /// Returns null for text that is not one JSON object.
        /// </summary>
        internal static Dictionary<string, object> ParseObject(string json)
        {
            try { return Serializer().DeserializeObject(json) as Dictionary<string, object>; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        private static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }; }
        private static object[] List(Dictionary<string, object> slot, string key) { object value; return slot != null && slot.TryGetValue(key, out value) ? value as object[] : null; }
        private static string Text(Dictionary<string, object> slot, string key) { object value; return slot != null && slot.TryGetValue(key, out value) && value is string ? (string)value : ""; }
        private static List<string> Missing(object[] finished) { List<string> missing = new List<string>(); foreach (string id in PrerequisiteDialogueIds) if (Array.IndexOf(finished, id) < 0) missing.Add(id); return missing; }
    }
}
