/*
 * PlantGraftingService.Begin checks the subject plant and the actor's held item, then opens the
 * grafting panel with a new PlantGraftSession. The session fixes the subject and actor, and lets
 * the panel set a donor and choose a part kind. CanComplete re-checks both plants, the donor
 * part's sprite, and whether that slot on the subject is already grafted. TryComplete reruns that
 * check, consumes the selected grafting tool, applies the donor part to the subject, and consumes
 * the donor plant only if the apply step succeeds.
 */
using UnityEngine;
using Fenberio.Inventory;
using Fenberio.UI;
using Fenberio.Farming.Hybridization;

namespace Fenberio.Farming.Grafting
{
    // 一次面板操作中的可变状态，直到玩家确认才会作用到世界。
    public sealed class PlantGraftSession
    {
        public PlantGraftSession(PlantInstance subject, GameObject actor) { Subject = subject; Actor = actor; }
        public PlantInstance Subject { get; }
        public GameObject Actor { get; }
        public PlantInstance Donor { get; private set; }
        public PlantHybridPartKind SelectedPartKind { get; private set; }
        /// <summary>
        /// Falls back to 30 degrees when PlantGraftCatalog.Load returns null.
        /// </summary>
        public float SeparationAngle => PlantGraftCatalog.Load() != null ? PlantGraftCatalog.Load().PartSeparationAngle : 30f;
        /// <summary>
        /// Recomputed on every read from the donor's current definition. Null while no donor is
        /// set.
        /// </summary>
        public PlantHybridPartAsset SelectedDonorPart => ResolvePart(Donor?.Definition, SelectedPartKind);

        // 绑定操作结束前使用的供体植物。
        public void SetDonor(PlantInstance donor) => Donor = donor;
        // 将要从供体植物取出的部件切换给用户确认。
        public void SelectPart(PlantHybridPartKind kind) => SelectedPartKind = kind;
        public bool CanComplete(out string reason)
        {
            // Both plants are validated again here because either may have died or stopped being
            // mature since the panel opened.
            if (Subject == null || Donor == null || !Subject.IsMature || !Donor.IsMature || !Subject.IsAlive || !Donor.IsAlive)
            { reason = "目标植物或供体植物已失效。"; return false; }
            if (SelectedDonorPart == null || SelectedDonorPart.Sprite == null) { reason = "供体植物没有配置所选部件。"; return false; }
            var graft = Subject.GetComponent<PlantGraftRuntime>();
            // Each part kind can hold only one graft on a subject, so a second head, body or root
            // graft is refused.
            if (graft != null && graft.HasGraft(SelectedPartKind)) { reason = "目标植物已经嫁接过" + GetPartLabel(SelectedPartKind) + "。每种部件最多嫁接一个。"; return false; }
            reason = string.Empty; return true;
        }

        // 从通用植物数据中取出当前要切换的部件素材。
        public static PlantHybridPartAsset ResolvePart(PlantDefinition definition, PlantHybridPartKind kind)
            => definition == null ? null : kind switch
            {
                PlantHybridPartKind.Head => definition.HeadPartAsset,
                PlantHybridPartKind.Body => definition.BodyPartAsset,
                PlantHybridPartKind.Root => definition.RootPartAsset,
                _ => null
            };

        // 把配置枚举转换成界面和日志中使用的简短名称。
        public static string GetPartLabel(PlantHybridPartKind kind) => kind switch
        {
            PlantHybridPartKind.Head => "花冠／头部",
            PlantHybridPartKind.Body => "茎／身体",
            PlantHybridPartKind.Root => "根部／底座",
            _ => "部件"
        };
    }

    // 打开、校验和应用嫁接，将世界修改集中在一处。
    public static class PlantGraftingService
    {
        public static bool Begin(PlantInstance subject, GameObject actor)
        {
            // Failures are only logged, and the reason text is not returned to the caller.
            if (!CanBegin(subject, actor, out string reason)) { Debug.LogWarning("[PlantGrafting] Cannot open grafting: " + reason, subject); return false; }
            if (!PlantGraftingPanel.TryOpen(new PlantGraftSession(subject, actor))) { Debug.LogError("[PlantGrafting] PlantGraftingPanel is missing from the active HUD.", subject); return false; }
            return true;
        }

        public static bool CanBegin(PlantInstance subject, GameObject actor, out string reason)
        {
            if (subject == null || !subject.IsMature || !subject.IsAlive) { reason = "目标植物必须是存活的成熟植物。"; return false; }
            var inventory = actor != null ? actor.GetComponent<CharacterInventory>() : null;
            ItemStack selected = inventory != null ? inventory.SelectedStack : null;
            // The actor must be holding a non-empty stack of a GraftingTool item in the selected
            // inventory slot.
            if (selected == null || selected.IsEmpty || selected.Item == null || selected.Item.Kind != ItemKind.GraftingTool) { reason = "当前没有手持嫁接工具。"; return false; }
            // Only checks that some other living, mature plant exists. The donor itself is chosen
            // later in the panel.
            for (int i = 0; i < PlantInstance.All.Count; i++)
            {
                PlantInstance candidate = PlantInstance.All[i];
                if (candidate != null && candidate != subject && candidate.IsMature && candidate.IsAlive) { reason = string.Empty; return true; }
            }
            reason = "场景中没有其他可用的成熟植物。"; return false;
        }

        // 确认嫁接并把结果写入运行时植物外观。
        public static bool TryComplete(PlantGraftSession session, out string error)
        {
            error = string.Empty;
            if (session == null || !session.CanComplete(out error)) return false;
            var inventory = session.Actor != null ? session.Actor.GetComponent<CharacterInventory>() : null;
            // The tool is consumed before the graft is applied, and the check is repeated against
            // the slot selected now, since the selection may have changed after opening.
            if (inventory == null || !inventory.TryConsumeSelected(ItemKind.GraftingTool, out _)) { error = "嫁接工具已不在当前背包格。"; return false; }
            // The error text comes from ApplyPartGraft. The donor is left untouched when this step
            // fails.
            if (!session.Subject.ApplyPartGraft(session.Donor.Definition, session.SelectedDonorPart, session.SeparationAngle, out error)) return false;
            // The donor plant is used up only after the subject's graft has been applied.
            session.Donor.ConsumeAsGraftDonor();
            Debug.Log($"[PlantGrafting] Grafted {session.SelectedPartKind} from {session.Donor.Definition?.PlantId} onto {session.Subject.Definition?.PlantId}.", session.Subject);
            return true;
        }
    }
}
