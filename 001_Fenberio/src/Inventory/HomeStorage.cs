/*
 * Keeps the home's shared item storage. At the start of each run it fills that storage with a
 * random set of native seed types. It also moves items between a character's hotbar or backpack
 * and the storage. Deposits and withdrawals check the actor's interaction range (the stack
 * variants can skip this check), play a sound and log only when something moved. While enabled, it
 * listens to the home's own CharacterHealth and turns each hit into a camera shake whose strength
 * comes from the curve over missing health. Awake sets up the navigation obstacle once. OnEnable
 * registers for manual interaction only when that is switched on, and hooks the health and new-run
 * events that OnDisable releases.
 */
using Fenberio.Audio;
using Fenberio.Combat;
using Fenberio.Core;
using Fenberio.Exploration;
using Fenberio.Farming;
using Fenberio.Managers;
using Fenberio.UI;
using Fenberio.World;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
namespace Fenberio.Inventory {
[DisallowMultipleComponent] public sealed class HomeStorage:MonoBehaviour,IWorldInteractable,IUnscaledWorldInteraction,IGMDebugInfoProvider {
/// <summary>
/// Every deposit, withdrawal and initial seeding reads or writes this one container. Automatic
/// gathering also moves resource, water and fertilizer stacks into it, not only seeds.
/// </summary>
[SerializeField] private InventoryContainer seeds=new InventoryContainer(36);
[SerializeField, Min(0)] private float interactionDuration=.5f;
[Header("初始仓库内容"), SerializeField, Min(0), Tooltip("每局开始时随机放入仓库的不同原生植物种子种类数。")] private int initialNativeSeedTypeCount=2;
[SerializeField, Min(1), Tooltip("每种随机原生植物种子的初始数量。")] private int initialNativeSeedAmountPerType=3;
[Header("Audio"),SerializeField] private SoundCue depositedSound=new(), withdrawnSound=new();
[Header("家园受击震屏"),SerializeField,Tooltip("家园实际扣血后是否请求相机震屏。")] private bool enableDamageScreenShake=true;
[SerializeField,Min(.01f),Tooltip("每次家园受击震屏的持续时间（秒）。")] private float damageShakeDuration=.22f;
[SerializeField,Min(0),Tooltip("曲线值为 1 时使用的震屏强度。")] private float damageShakeBaseStrength=.2f;
[SerializeField,Min(.1f),Tooltip("震屏噪声的每秒采样频率。")] private float damageShakeFrequency=28;
/// <summary>
/// The default curve from CreateDefaultDamageShakeCurve runs from 0.25 at full health to 1 at empty
/// health, so even the first hit shakes at a quarter of the base strength.
/// </summary>
[SerializeField,Tooltip("横轴为家园已损失生命比例（0=满血，1=空血），纵轴为震屏强度倍率。")] private AnimationCurve damageShakeStrengthByMissingHealth=CreateDefaultDamageShakeCurve();
[Header("导航"),SerializeField,Tooltip("运行时若根节点缺少 ProjectedPlanarCollider，会从激活的 3D Collider 烘焙 XZ 轮廓并注册为寻路障碍，让角色绕开家而不是被卡住。")] private bool registerNavigationObstacle=true;
[Header("Debug"),SerializeField] private FeatureDebugSettings debug=new FeatureDebugSettings();
[SerializeField,Tooltip("开启后角色可直接与家交互并打开家园管理界面；关闭时家不会进入世界交互扫描，但仓库、自动回仓、家园血量和导航障碍仍正常工作。")] private bool enableManualInteraction;

private const string DebugCategory="HomeStorage";
private CharacterHealth homeHealth;
private float lastDamageShakeStrength;
/// <summary>
/// Per-run guard for ApplyInitialNativeSeedContents; only HandleNewRunConfirmed clears it.
/// </summary>
private bool initialSeedContentsApplied;
private int appliedInitialNativeSeedTypes;
public InventoryContainer Seeds=>seeds;
public int InitialNativeSeedTypeCount=>Mathf.Max(0,initialNativeSeedTypeCount);
public int InitialNativeSeedAmountPerType=>Mathf.Max(1,initialNativeSeedAmountPerType);
public bool ManualInteractionEnabled=>enableManualInteraction;
public float LastDamageShakeStrength=>lastDamageShakeStrength;
public event Action<HomeStorage,CharacterInventory> Opened;
public Transform InteractionTransform=>transform;
public string GetInteractionLabel(GameObject actor)=>"管理仓库与杂交";
public float GetInteractionDuration(GameObject actor)=>interactionDuration;
public int GMDebugPriority=>180;
public string GMDebugTitle=>name+" (Home Storage)";

/// <summary>
/// Awake runs before OnEnable and only once per object, so the obstacle is baked a single time
/// rather than on every re-enable.
/// </summary>
private void Awake(){if(registerNavigationObstacle) EnsureNavigationObstacle();}
private void EnsureNavigationObstacle(){if(!RuntimeNavigationObstacle.EnsureFromColliders(gameObject)) debug.Log(this,DebugCategory,"No bakeable 3D collider found; home stays non-blocking.");}
/// <summary>
/// Registration depends on the flag's value at enable time; changing it later at runtime has no
/// effect until the component is enabled again.
/// </summary>
private void OnEnable(){if(enableManualInteraction)WorldInteractionRegistry.Register(this);BindHomeHealth(GetComponent<CharacterHealth>());Fenberio.Appearance.CharacterAppearanceSelection.Confirmed+=HandleNewRunConfirmed;}
/// <summary>
/// If a new run was confirmed before Start, the flag is already set and this call only returns the
/// cached count.
/// </summary>
private void Start()=>ApplyInitialNativeSeedContents();
private void OnDisable(){Fenberio.Appearance.CharacterAppearanceSelection.Confirmed-=HandleNewRunConfirmed;BindHomeHealth(null);WorldInteractionRegistry.Unregister(this);}
/// <summary>
/// Repeats the inspector minimums so values set from script or old data stay in range. It also
/// restores the default curve when the curve is null or has no keys, which keeps shake evaluation
/// from falling back to the raw fraction.
/// </summary>
private void OnValidate(){interactionDuration=Mathf.Max(0,interactionDuration);damageShakeDuration=Mathf.Max(.01f,damageShakeDuration);damageShakeBaseStrength=Mathf.Max(0,damageShakeBaseStrength);damageShakeFrequency=Mathf.Max(.1f,damageShakeFrequency);initialNativeSeedTypeCount=Mathf.Max(0,initialNativeSeedTypeCount);initialNativeSeedAmountPerType=Mathf.Max(1,initialNativeSeedAmountPerType);if(damageShakeStrengthByMissingHealth==null||damageShakeStrengthByMissingHealth.length==0)damageShakeStrengthByMissingHealth=CreateDefaultDamageShakeCurve();}

private void HandleNewRunConfirmed()
{
    // Clearing both fields makes the next call reseed from scratch instead of returning the
    // previous run's count.
    initialSeedContentsApplied = false;
    appliedInitialNativeSeedTypes = 0;
    ApplyInitialNativeSeedContents();
}

/// <summary>
/// Fills the storage with a random selection of native seeds once per run.
/// Later calls return the earlier result until a new run is confirmed.
/// </summary>
public int ApplyInitialNativeSeedContents(System.Random random = null)
{
    // A Random passed here is ignored once contents are applied; only the first call of a run uses
    // it.
    if (initialSeedContentsApplied) return appliedInitialNativeSeedTypes;
    // The flag is set before the catalog checks, so a missing catalog or a zero type count still
    // counts as applied, and later calls return 0.
    initialSeedContentsApplied = true;
    // Clearing happens before any check, so a new run empties storage even when no seeds can be
    // added.
    seeds.Clear();
    PlantCatalog catalog = PlantCatalog.LoadDefault();
    if (catalog == null || InitialNativeSeedTypeCount <= 0) return 0;
    List<ItemDefinition> nativeSeedPool = new List<ItemDefinition>();
    for (int i = 0; i < catalog.Plants.Count; i++)
    {
        PlantDefinition plant = catalog.Plants[i];
        ItemDefinition seedItem = plant != null ? plant.SeedItem : null;
        // Skips plants without a seed item, items that are not of Seed kind, and seeds already
        // pooled by another plant, so each seed type can be picked at most once.
        if (seedItem == null || seedItem.Kind != ItemKind.Seed || nativeSeedPool.Contains(seedItem)) continue;
        nativeSeedPool.Add(seedItem);
    }
    // A caller-supplied Random makes the selection repeatable; otherwise tick count XOR instance
    // ID varies it between runs and between homes.
    if (random == null) random = new System.Random(System.Environment.TickCount ^ GetInstanceID());
    // Example: a type count of 2 with 5 pooled seeds picks 2; with 1 pooled seed it picks only 1.
    int selectionCount = Mathf.Min(InitialNativeSeedTypeCount, nativeSeedPool.Count);
    for (int i = 0; i < selectionCount; i++)
    {
        // Partial Fisher–Yates: position i swaps with a random index from the unpicked tail [i,
        // Count). Example: pool [A,B,C] with Next(0,3)=2 becomes [C,B,A] and adds C.
        int swapIndex = random.Next(i, nativeSeedPool.Count);
        ItemDefinition selected = nativeSeedPool[swapIndex];
        nativeSeedPool[swapIndex] = nativeSeedPool[i];
        nativeSeedPool[i] = selected;
        seeds.Add(nativeSeedPool[i], InitialNativeSeedAmountPerType);
    }
    appliedInitialNativeSeedTypes = selectionCount;
    debug.Log(this, DebugCategory, "Initialized storage with " + selectionCount + " random native seed type(s), " + InitialNativeSeedAmountPerType + " each.");
    return selectionCount;
}
private void BindHomeHealth(CharacterHealth value)
{
    // Rebinding the same health is a no-op. The old handler is removed before the new one is
    // added, so a handler is never attached twice, and passing null only unbinds.
    if(homeHealth==value)return;
    if(homeHealth!=null)homeHealth.Damaged-=HandleHomeDamaged;
    homeHealth=value;
    if(homeHealth!=null)homeHealth.Damaged+=HandleHomeDamaged;
}
private void HandleHomeDamaged(CharacterHealth receiver,CharacterAttack sourceAttack)
{
    // Filters out events raised by any health other than the one bound in OnEnable.
    if(!enableDamageScreenShake||receiver==null||receiver!=homeHealth)return;
    lastDamageShakeStrength=EvaluateDamageShakeStrength(receiver.Health,receiver.MaxHealth);
    CameraScreenShake.Request(damageShakeDuration,lastDamageShakeStrength,damageShakeFrequency);
    debug.Log(this,DebugCategory,"Home damage shake "+lastDamageShakeStrength.ToString("F3")+" at "+receiver.Health.ToString("F1")+"/"+receiver.MaxHealth.ToString("F1")+" health.");
}
/// <summary>
/// Resolves home health to camera shake intensity. The curve maps the
/// missing-health fraction to a multiplier of the base shake strength.
/// </summary>
public float EvaluateDamageShakeStrength(float currentHealth,float maximumHealth)
{
    // Example: 30 of 100 health gives a missing fraction of 0.7. A maximum of zero or less is
    // treated as fully missing, and the clamp keeps overheal or negative health inside 0..1.
    float missingHealth=maximumHealth>0?1-Mathf.Clamp01(currentHealth/maximumHealth):1;
    // With an empty curve, the missing fraction itself becomes the multiplier.
    float curve=damageShakeStrengthByMissingHealth!=null&&damageShakeStrengthByMissingHealth.length>0?damageShakeStrengthByMissingHealth.Evaluate(missingHealth):missingHealth;
    // Negative curve values give no shake. Example: base 0.2 with a curve value of 1 gives 0.2.
    return Mathf.Max(0,damageShakeBaseStrength*Mathf.Max(0,curve));
}
private static AnimationCurve CreateDefaultDamageShakeCurve()=>new AnimationCurve(new Keyframe(0,.25f),new Keyframe(1,1));

/// <summary>
/// This check blocks a second open while the management panel is already showing.
/// </summary>
public bool CanInteract(GameObject actor)=>enableManualInteraction&&actor!=null&&actor.GetComponent<CharacterInventory>()!=null&&!HomeManagementPanel.IsOpen;
public bool Interact(GameObject actor)
{
    if(!CanInteract(actor))return false;
    CharacterInventory inventory=actor!=null?actor.GetComponent<CharacterInventory>():null;
    // Opened fires only when the panel actually opened.
    bool opened=HomeManagementPanel.TryOpen(this,inventory,true);
    if(opened)Opened?.Invoke(this,inventory);
    return opened;
}
/// <summary>
/// Range comes from the actor's CharacterInteraction; an actor without one is never in range.
/// </summary>
public bool IsInRange(Transform actor){if(actor==null)return false;var interaction=actor.GetComponent<CharacterInteraction>();return interaction!=null&&interaction.IsWithinInteractionRange(this);}
public bool DepositSelected(CharacterInventory inventory)
{
    if(inventory==null||!IsInRange(inventory.transform))return false;
    // Room for one item is checked before anything is removed from the hotbar.
    ItemStack stack=inventory.SelectedStack;if(stack==null||stack.IsEmpty||!seeds.CanAdd(stack.Item,1))return false;
    if(!inventory.Hotbar.RemoveAt(inventory.SelectedSlot,1,out var item))return false;seeds.Add(item,1);
    SoundManager.TryPlaySfx(depositedSound);
    debug.Log(this,DebugCategory,"Deposited "+item.DisplayName+".");
    return true;
}
public int DepositStack(CharacterInventory inventory,int hotbarSlot,bool requireInteractionRange=true)
{
    // && binds tighter than ||, so range is checked only when requireInteractionRange is true; the
    // panel can pass false.
    if(inventory==null||requireInteractionRange&&!IsInRange(inventory.transform))return 0;
    ItemStack stack=inventory.Hotbar.GetSlot(hotbarSlot);
    if(stack==null||stack.IsEmpty||!seeds.CanAdd(stack.Item,1))return 0;
    // The item is captured before MoveTo, which may empty the slot.
    ItemDefinition item=stack.Item;
    // int.MaxValue asks MoveTo to move as much as fits; the returned count can be smaller than the
    // stack.
    int moved=inventory.Hotbar.MoveTo(hotbarSlot,seeds,int.MaxValue);
    if(moved>0)
    {
        SoundManager.TryPlaySfx(depositedSound);
        debug.Log(this,DebugCategory,"Deposited "+item.DisplayName+" x"+moved+".");
    }
    return moved;
}
public int DepositAllGatheredItems(CharacterInventory inventory)
{
    if(inventory==null||!IsInRange(inventory.transform))return 0;
    int deposited=0;
    // Seeds are moved from the hotbar and then the backpack before any other kind, so they claim
    // storage space first.
    deposited+=DepositAutomaticKinds(inventory.Hotbar,true);
    deposited+=DepositAutomaticKinds(inventory.Backpack,true);
    deposited+=DepositAutomaticKinds(inventory.Hotbar,false);
    deposited+=DepositAutomaticKinds(inventory.Backpack,false);
    if(deposited>0)
    {
        SoundManager.TryPlaySfx(depositedSound);
        debug.Log(this,DebugCategory,"Automatic gathering deposited "+deposited+" item(s).");
    }
    return deposited;
}
private int DepositAutomaticKinds(InventoryContainer source,bool seedsOnly)
{
    if(source==null)return 0;
    int deposited=0;
    // Walks the slots from last to first.
    for(int slot=source.SlotCount-1;slot>=0;slot--)
    {
        ItemStack stack=source.GetSlot(slot);
        // Example: a Resource stack is skipped in the seedsOnly pass and moved in the second pass.
        if(stack==null||stack.IsEmpty||stack.Item==null||!IsAutomaticGatherStorageKind(stack.Item.Kind)||seedsOnly!=(stack.Item.Kind==ItemKind.Seed))continue;
        deposited+=source.MoveTo(slot,seeds,stack.Amount);
    }
    return deposited;
}
public static bool IsAutomaticGatherStorageKind(ItemKind kind)
    =>kind==ItemKind.Seed||kind==ItemKind.Resource||kind==ItemKind.Water||kind==ItemKind.Fertilizer;
public bool Withdraw(CharacterInventory inventory,int storageSlot)
{
    if(inventory==null||!IsInRange(inventory.transform))return false;
    ItemStack stack=seeds.GetSlot(storageSlot);
    // Items bound for the persistent passive bar skip the hotbar capacity check because they go
    // through Acquire instead.
    if(stack==null||stack.IsEmpty||(!stack.Item.EntersPersistentPassiveBar&&!inventory.Hotbar.CanAdd(stack.Item,1)))return false;
    if(!seeds.RemoveAt(storageSlot,1,out var item))return false;
    if(item.EntersPersistentPassiveBar)inventory.Acquire(item,1);else inventory.Hotbar.Add(item,1);
    SoundManager.TryPlaySfx(withdrawnSound);
    debug.Log(this,DebugCategory,"Withdrew "+item.DisplayName+" from slot "+storageSlot+".");
    return true;
}
public int WithdrawStack(CharacterInventory inventory,int storageSlot,bool requireInteractionRange=true)
{
    if(inventory==null||requireInteractionRange&&!IsInRange(inventory.transform))return 0;
    ItemStack stack=seeds.GetSlot(storageSlot);
    if(stack==null||stack.IsEmpty)return 0;
    ItemDefinition item=stack.Item;
    int moved;
    // Passive-bar items are withdrawn as a whole stack in one step.
    if(item.EntersPersistentPassiveBar)
    {
        moved=stack.Amount;
        if(!seeds.RemoveAt(storageSlot,moved,out _))return 0;
        inventory.Acquire(item,moved);
    }
    else
    {
        // Room for one item is checked first; MoveTo then moves what fits and leaves the rest in
        // storage.
        if(!inventory.Hotbar.CanAdd(item,1))return 0;
        moved=seeds.MoveTo(storageSlot,inventory.Hotbar,int.MaxValue);
    }
    if(moved>0)
    {
        SoundManager.TryPlaySfx(withdrawnSound);
        debug.Log(this,DebugCategory,"Withdrew "+item.DisplayName+" x"+moved+" from slot "+storageSlot+".");
    }
    return moved;
}
private void OnDrawGizmos(){if(debug!=null&&debug.ShouldDraw(false))DrawDebugGizmos();}
/// <summary>
/// With no debug settings, gizmos still draw when selected, but not in OnDrawGizmos.
/// </summary>
private void OnDrawGizmosSelected(){if(debug==null||debug.ShouldDraw(true))DrawDebugGizmos();}
private void DrawDebugGizmos()
{
    var collider=GetComponent<Collider2D>();
    Gizmos.color=new Color(.95f,.7f,.2f,.75f);
    // Uses the Collider2D bounds when one is present; otherwise it draws a half-unit cube at the
    // home's position.
    if(collider!=null)Gizmos.DrawWireCube(collider.bounds.center,collider.bounds.size);
    else Gizmos.DrawWireCube(transform.position,Vector3.one*.5f);
}
public void AppendGMDebugInfo(StringBuilder builder)
{
    // Builds the GM overlay text from the current settings and the last computed shake strength.
    builder.AppendLine("[Home Storage]");
    builder.Append("Storage slots: ").AppendLine(seeds!=null?seeds.SlotCount.ToString():"0");
    builder.Append("Opening native seeds: ").Append(InitialNativeSeedTypeCount).Append(" type(s) x").AppendLine(InitialNativeSeedAmountPerType.ToString());
    builder.Append("Manual interaction: ").AppendLine(enableManualInteraction?"on":"off");
    builder.Append("Interaction: ").Append(interactionDuration.ToString("F2")).AppendLine("s");
    builder.Append("Damage shake: ").Append(enableDamageScreenShake?"on":"off")
        .Append("  last ").Append(lastDamageShakeStrength.ToString("F3"))
        .Append("  duration ").Append(damageShakeDuration.ToString("F2")).Append("s")
        .Append("  frequency ").Append(damageShakeFrequency.ToString("F1")).AppendLine();
}
}
}
