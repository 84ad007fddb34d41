/*
 * Reads the interaction key, the shared on-screen interact flag, the cancel key and world mouse
 * clicks each frame, and routes them down one of three paths through CharacterInteraction:
 * interrupting automatic modes, a hold-to-complete placement session for the tilling, pond and
 * obstacle tools, or one-shot interactions and world clicks. Update runs UpdateInteraction and
 * then copies InteractButtonHeld into lastInteractButtonHeld, so press and release edges of that
 * flag come from comparing the two across frames. A placement press snapshots the preview's mode,
 * cell and world position and accumulates time while the key is held. When that time reaches the
 * duration, CompletePlacementPress sends the snapshot to the tool matching the mode. A click on a
 * mature wild plant is held back until the mouse moves far enough to become a drag or is released
 * as a click, and two clicks on the same target within the interval can start auto-gather.
 */
using UnityEngine;
using Fenberio.Farming;
using Fenberio.Gameplay;
using Fenberio.UI;
using Fenberio.World;
using UnityEngine.EventSystems;

namespace Fenberio.Exploration {
/// <summary>人物主动交互机制层输入</summary>
[DefaultExecutionOrder(-100), DisallowMultipleComponent, AddComponentMenu("Fenberio/Character/Character Interaction Input")]
public sealed class CharacterInteractionInput:MonoBehaviour, ICharacterControl {
	#region 字段
	#region 序列化字段
	/// <summary>
	/// Any of these references left null is filled by ResolveReferences from components on the same
	/// GameObject.
	/// </summary>
	[SerializeField] private CharacterInteraction interaction;
	[SerializeField] private CharacterTilling tilling;
	[SerializeField] private CharacterPondDigging pondDigging;
	[SerializeField] private CharacterObstaclePlacement obstaclePlacement;
	[SerializeField] private CharacterPlacementPreview placementPreview;
	[SerializeField] private CharacterInteractionHandMotion interactionHandMotion;
	[SerializeField] private KeyCode interactionKey=KeyCode.F;
	[SerializeField, Tooltip("障碍物预览的独立旋转按键。")] private KeyCode obstacleRotationKey=KeyCode.R;
	[SerializeField] private KeyCode cancelKey=KeyCode.Escape;
	[SerializeField] private bool enableWorldClickMovement;
	/// <summary>
	/// Mouse button index used for world clicks and wild plant drags; OnValidate clamps it to 0 or
	/// above.
	/// </summary>
	[SerializeField] private int worldClickButton;
	[Header("自动采集"),SerializeField,Min(.1f),Tooltip("两次点击同一采集物的最大间隔（秒）。")] private float autoGatherDoubleClickInterval=.32f;
	[SerializeField,Tooltip("是否允许双击世界对象后自动前往并执行交互。")] private bool enableDoubleClickAutoAction;
	#endregion

	#region 运行态字段
	/// <summary>
	/// True from an interact press in a hold mode until completion, release or cancel.
	/// </summary>
	private bool placementPressActive;
	/// <summary>
	/// Set when a hold completes outside repeat-click mode; it keeps UpdateInteraction routing to
	/// UpdatePlacementInput until the key is released, so the still-held key does not fall through
	/// to the one-shot path.
	/// </summary>
	private bool placementLongPressConsumed;
	private bool placementEligible;
	private float placementPressElapsed;
	private CharacterPlacementPreview.PlacementMode placementPressMode;
	/// <summary>
	/// Cell captured at press time; if the preview moves to another cell during the hold, the press
	/// loses eligibility.
	/// </summary>
	private Vector2Int placementTargetCoordinate;
	private Vector3 placementTargetPosition;
	private CharacterAutoGatherController autoGather;
	/// <summary>
	/// Together with the next two fields, remembers the previous world click for double-click
	/// detection.
	/// </summary>
	private Component lastWorldClickTarget;
	private bool lastWorldClickWasBlank;
	/// <summary>
	/// Negative infinity makes the elapsed time infinite, so the first click can never count as a
	/// repeat.
	/// </summary>
	private float lastWorldClickTime=float.NegativeInfinity;
	private WildPlantGatherable wildPlantDragCandidate;
	private Vector2 wildPlantDragStart;
	private bool wildPlantDragging;
	/// <summary>
	/// Distance in screen pixels, compared with Input.mousePosition, that turns a held click into a
	/// drag.
	/// </summary>
	private const float WildPlantDragThreshold=8f;
	#endregion

	#region 公共静态字段
	/// <summary>
	/// Static, so every instance reads the same value; it is set from outside this class.
	/// </summary>
	public static bool InteractButtonHeld;
	#endregion

	#region 非序列化字段
	private bool lastInteractButtonHeld;
	#endregion

	#region 计算属性
	private bool IsInteractHeld=>Input.GetKey(interactionKey)||InteractButtonHeld;
	/// <summary>
	/// Edge detection for the flag: false last frame and true now yields a press on this frame
	/// only.
	/// </summary>
	private bool IsInteractPressed=>Input.GetKeyDown(interactionKey)||(InteractButtonHeld&&!lastInteractButtonHeld);
	private bool IsInteractReleased=>Input.GetKeyUp(interactionKey)||(!InteractButtonHeld&&lastInteractButtonHeld);
	public bool WorldClickMovementEnabled=>enableWorldClickMovement;
	public bool DoubleClickAutoActionEnabled=>enableDoubleClickAutoAction;
	/// <summary>障碍物预览使用的独立旋转按键。</summary>
	public KeyCode ObstacleRotationKey=>obstacleRotationKey;
	public bool IsHoldingObstaclePlacement=>placementPressActive&&placementPressMode==CharacterPlacementPreview.PlacementMode.Obstacle;
	/// <summary>
	/// Cancel is ignored on frames where EscapeSubInterfaceStack has already handled the key.
	/// </summary>
	private bool IsCancelPressed=>!EscapeSubInterfaceStack.WasHandledThisFrame&&Input.GetKeyDown(cancelKey);
	#endregion
	#endregion

	#region 方法
	private void Awake() { ResolveReferences(); }
	/// <summary>
	/// The finally block records the flag even when UpdateInteraction returns early or throws,
	/// keeping the edge checks correct on the next frame.
	/// </summary>
	private void Update() {
		try { UpdateInteraction(); }
		finally { lastInteractButtonHeld=InteractButtonHeld; }
	}
	private void UpdateInteraction() {
		if(interaction==null) return;
		// Clicks over the HUD or any EventSystem UI do not count as world clicks.
		bool worldClickedThisFrame=Input.GetMouseButtonDown(worldClickButton)&&!IsPointerOverUi();
		bool playerInputPressed=IsCancelPressed||IsInteractPressed||worldClickedThisFrame;
		// Any manual input interrupts automatic watering or auto-gather; without an auto-gather
		// controller, automatic watering is switched off directly.
		if(playerInputPressed&&(AutomaticWateringMode.IsAutomatic||(autoGather!=null&&autoGather.IsActive))) {
			autoGather?.CancelForManualPlayerInput();
			if(autoGather==null) AutomaticWateringMode.SetAutomatic(false);
		}
		// If auto-gather is still active after that, only the cancel key is handled this frame.
		if(autoGather!=null&&autoGather.IsActive) {
			if(IsCancelPressed) autoGather.Cancel();
			return;
		}
		// While the gate forbids interaction, continuous interaction stops and any placement
		// session is dropped.
		if(!GameplayActionGate.Allows(GameplayAction.Interaction)) {
			interaction.SetContinueRequested(false);
			CancelPlacementPress();
			return;
		}
		// 先按下鼠标再移动时，采集物转为临时拖拽，避免本次移动后不再结算一次性采集。
		if(UpdateWildPlantDrag()) return;
		placementPreview?.Refresh();
		CharacterPlacementPreview.PlacementMode placementMode=placementPreview!=null?placementPreview.Mode:CharacterPlacementPreview.PlacementMode.None;
		// Rotation only applies in obstacle mode with a bound key, and the preview is refreshed
		// again so the later checks see the rotated target.
		if(placementMode==CharacterPlacementPreview.PlacementMode.Obstacle&&obstacleRotationKey!=KeyCode.None&&Input.GetKeyDown(obstacleRotationKey)) {
			obstaclePlacement?.RotatePreview();
			placementPreview?.Refresh();
		}
		// An ongoing or just-consumed session keeps priority even if the preview mode has since
		// changed.
		if(placementPressActive||placementLongPressConsumed) {
			// 以障碍物预览为中心的长按放置会话
			interaction.SetContinueRequested(false);
			UpdatePlacementInput();
			return;
		}
		if(UsesPlacementHold(placementMode)) {
			// 使用长按放置交互，不再走一次性的旧输入
			interaction.SetContinueRequested(false);
			UpdatePlacementInput();
			return;
		}
		// 一次性交互：播种、清除障碍物等
		CancelPlacementPress();
		interaction.SetContinueRequested(ShouldContinueInteraction());
		if(IsCancelPressed) { autoGather?.Cancel(); interaction.CancelInteraction(); }
		if(IsInteractPressed) { autoGather?.Cancel(); TryStartCurrentInteraction(); }
		if(worldClickedThisFrame) {
			var clickedInteractable=interaction.FindInteractableAtScreenPoint(Input.mousePosition);
			var clickedGatherable=CharacterAutoGatherController.ResolveGatherableTarget(clickedInteractable);
			wildPlantDragCandidate=clickedGatherable as WildPlantGatherable;
			// A mature wild plant defers the click: UpdateWildPlantDrag later decides between drag
			// and click.
			if(wildPlantDragCandidate!=null&&wildPlantDragCandidate.IsMature) { wildPlantDragStart=Input.mousePosition; return; }
			wildPlantDragCandidate=null;
			HandleWorldClick(Input.mousePosition);
		}
	}

	private void OnDisable() {
		// Syncing the previous flag here keeps re-enabling from reading a stale press or release
		// edge.
		lastInteractButtonHeld=InteractButtonHeld;
		if(interaction==null) return;
		interaction.SetContinueRequested(false);
		CancelPlacementPress();
		interaction.CancelInteraction();
		ClearWildPlantDrag();
	}
	/// <summary>
	/// ResolveReferences also runs here in the editor, but it only adds the auto-gather controller
	/// while playing.
	/// </summary>
	private void OnValidate() { worldClickButton=Mathf.Max(0,worldClickButton); autoGatherDoubleClickInterval=Mathf.Max(.1f,autoGatherDoubleClickInterval); ResolveReferences(); }
	/// <summary>
	/// Sets the interaction target and world-click movement together; other references are still
	/// resolved from the GameObject.
	/// </summary>
	public void Configure(CharacterInteraction target,bool allowWorldClickMovement=false) { interaction=target; enableWorldClickMovement=allowWorldClickMovement; }
	public void SetWorldClickMovementEnabled(bool enabled) { enableWorldClickMovement=enabled; }

	private void ResolveReferences() {
		if(interaction==null) interaction=GetComponent<CharacterInteraction>();
		if(tilling==null) tilling=GetComponent<CharacterTilling>();
		if(pondDigging==null) pondDigging=GetComponent<CharacterPondDigging>();
		if(obstaclePlacement==null) obstaclePlacement=GetComponent<CharacterObstaclePlacement>();
		if(placementPreview==null) placementPreview=GetComponent<CharacterPlacementPreview>();
		if(interactionHandMotion==null) interactionHandMotion=GetComponent<CharacterInteractionHandMotion>();
		// The auto-gather controller is looked up first and added at runtime only when it is
		// missing.
		if(autoGather==null) {
			autoGather=GetComponent<CharacterAutoGatherController>();
			if(autoGather==null&&Application.isPlaying) autoGather=gameObject.AddComponent<CharacterAutoGatherController>();
		}
	}
	/// <summary>
	/// Example with interval .32: clicking plant A at 1.00 and again at 1.25 gives sameTarget,
	/// which may start auto-gather; two blank clicks 0.2 seconds apart cancel auto-gather instead.
	/// </summary>
	private void HandleWorldClick(Vector2 screenPosition) {
		var interactable=CharacterAutoGatherController.ResolveGatherableTarget(interaction.FindInteractableAtScreenPoint(screenPosition));
		// Clicking the already selected interactable starts it directly and forgets the click
		// history.
		if(TryStartSelectedWorldInteraction(interactable)) { ResetWorldClickHistory(); return; }
		var component=interactable as Component;
		float now=Time.unscaledTime;
		bool blankTarget=component==null;
		// A repeat means the same component, or blank after blank, within
		// autoGatherDoubleClickInterval measured in unscaled time.
		bool sameTarget=((component!=null&&ReferenceEquals(component,lastWorldClickTarget))||(blankTarget&&lastWorldClickWasBlank))&&now-lastWorldClickTime<=autoGatherDoubleClickInterval;
		if(sameTarget&&blankTarget) {
			autoGather?.Cancel();
			lastWorldClickWasBlank=false;
			lastWorldClickTime=float.NegativeInfinity;
			return;
		}
		if(enableDoubleClickAutoAction&&sameTarget&&autoGather!=null&&autoGather.TryBeginAny(interactable)) {
			lastWorldClickTarget=null;
			lastWorldClickWasBlank=false;
			lastWorldClickTime=float.NegativeInfinity;
			return;
		}
		// Any other click becomes the new history entry and, when movement is enabled, cancels
		// auto-gather and walks to the point.
		lastWorldClickTarget=component;
		lastWorldClickWasBlank=blankTarget;
		lastWorldClickTime=now;
		if(!enableWorldClickMovement) return;
		autoGather?.Cancel();
		interaction.MoveToScreenPoint(screenPosition);
	}
	/// <summary>
	/// Starts only when the clicked target equals the nearest interactable after both are resolved
	/// to gatherable targets; on success, Mouse0 is consumed in HudShortcutInput.
	/// </summary>
	private bool TryStartSelectedWorldInteraction(IWorldInteractable clicked) {
		if(clicked==null||interaction==null) return false;
		var selected=CharacterAutoGatherController.ResolveGatherableTarget(interaction.NearestInteractable);
		if(!ReferenceEquals(clicked,selected)) return false;
		autoGather?.Cancel();
		if(!interaction.TryStartManualInteraction(clicked)) return false;
		HudShortcutInput.Consume(KeyCode.Mouse0);
		return true;
	}
	private void ResetWorldClickHistory() {
		lastWorldClickTarget=null;
		lastWorldClickWasBlank=false;
		lastWorldClickTime=float.NegativeInfinity;
	}

	/// <summary>
	/// Returns true when it has taken over the frame; while held below the threshold it returns
	/// false, so the rest of UpdateInteraction still runs.
	/// </summary>
	private bool UpdateWildPlantDrag() {
		if(wildPlantDragCandidate==null) return false;
		if(Input.GetMouseButton(worldClickButton)) {
			if(!wildPlantDragging&&Vector2.Distance(wildPlantDragStart,Input.mousePosition)>=WildPlantDragThreshold) wildPlantDragging=true;
			if(wildPlantDragging) autoGather?.UpdateWildPlantDrag(wildPlantDragCandidate,Input.mousePosition);
			return wildPlantDragging;
		}
		if(!Input.GetMouseButtonUp(worldClickButton)) return false;
		if(wildPlantDragging) autoGather?.EndWildPlantDrag(wildPlantDragCandidate,Input.mousePosition);
		else HandleWorldClick(wildPlantDragStart);
		ClearWildPlantDrag();
		return true;
	}

	private void ClearWildPlantDrag() {
		wildPlantDragCandidate=null;
		wildPlantDragging=false;
		autoGather?.ClearWildPlantDragPreview();
	}
	/// <summary>
	/// Planting starts only on a valid target plot, and hold modes return without acting because
	/// their progress ring does the work; otherwise the nearest interactable is tried.
	/// </summary>
	private void TryStartCurrentInteraction() {
		placementPreview?.Refresh();
		if(placementPreview!=null) {
			if(placementPreview.Mode==CharacterPlacementPreview.PlacementMode.Planting) {
				if(placementPreview.TargetPlot!=null&&placementPreview.TargetIsValid) interaction.TryStartManualInteraction(placementPreview.TargetPlot);
				return;
			}
			// 长按交互的放置，通过进度环完成
			if(UsesPlacementHold(placementPreview.Mode)) return;
		}
		interaction.TryStartNearestManual();
	}

	/// <summary>
	/// Continues only while held; in repeat-click mode the target falls back from active to nearest
	/// to a fresh search and must allow a repeat.
	/// </summary>
	private bool ShouldContinueInteraction() {
		if(!IsInteractHeld) return false;
		if(!interaction.CompleteManualInteractionAfterPress) return true;
		var target=interaction.ActiveInteractable??interaction.NearestInteractable??interaction.FindNearestInteractable();
		return interaction.CanRepeatManualInteraction(target);
	}

	private void UpdatePlacementInput() {
		if(IsCancelPressed) { CancelPlacementPress(); return; }
		// A new press snapshots mode, validity, cell and position; progress and hand motion start
		// only if the target is valid.
		if(IsInteractPressed) {
			placementPressActive=true;
			placementLongPressConsumed=false;
			placementPressElapsed=0f;
			placementPressMode=placementPreview.Mode;
			placementEligible=placementPreview.TargetIsValid;
			placementTargetCoordinate=placementPreview.TargetCoordinate;
			placementTargetPosition=placementPreview.TargetWorldPosition;
			if(placementEligible) {
				float duration=GetPlacementDuration(placementPressMode);
				interaction.ShowActionProgress(GetPlacementLabel(placementPressMode),0f,duration);
				if(interaction.ShouldDisplayProgress(duration)) interactionHandMotion?.BeginExternalInteraction(placementTargetPosition);
				// A zero duration completes on the same frame as the press.
				if(duration<=0f) CompletePlacementPress();
			}
		}
		// In repeat-click mode the session advances without holding, and release does not reset
		// it.
		bool repeatClick=interaction!=null&&interaction.CompleteManualInteractionAfterPress;
		if(placementPressActive&&(repeatClick||IsInteractHeld)) {
			bool targetChanged=placementPreview.TargetCoordinate!=placementTargetCoordinate||placementPreview.Mode!=placementPressMode;
			// Eligibility is lost for good once the cell, the mode or the validity changes, but
			// the timer keeps running; completing while ineligible performs nothing.
			if(placementEligible&&(targetChanged||!placementPreview.TargetIsValid)) { placementEligible=false; interaction.HideActionProgress(); interactionHandMotion?.EndExternalInteraction(); }
			placementPressElapsed+=Time.deltaTime;
			float duration=GetPlacementDuration(placementPressMode);
			// Example: duration 1.5 and elapsed 0.6 show 0.4 progress; a zero duration shows full
			// progress.
			if(placementEligible) interaction.ShowActionProgress(GetPlacementLabel(placementPressMode),duration<=0f?1f:Mathf.Clamp01(placementPressElapsed/duration),duration);
			if(placementPressElapsed>=duration) CompletePlacementPress();
		}
		// Releasing the key outside repeat-click mode clears the whole session, including the
		// consumed flag.
		if(repeatClick||!IsInteractReleased) return;
		placementPressActive=false;
		placementEligible=false;
		placementPressElapsed=0f;
		placementLongPressConsumed=false;
		placementPressMode=CharacterPlacementPreview.PlacementMode.None;
		interaction.HideActionProgress();
		interactionHandMotion?.EndExternalInteraction();
	}
	/// <summary>
	/// Mode and eligibility are copied before the state is cleared, because the dispatch below
	/// needs them.
	/// </summary>
	private void CompletePlacementPress() {
		var mode=placementPressMode;
		bool eligible=placementEligible;
		bool repeatClick=interaction!=null&&interaction.CompleteManualInteractionAfterPress;
		placementLongPressConsumed=!repeatClick;
		placementPressActive=false;
		placementEligible=false;
		placementPressElapsed=0f;
		placementPressMode=CharacterPlacementPreview.PlacementMode.None;
		interaction.HideActionProgress();
		if(!eligible) return;
		switch(mode) {
			case CharacterPlacementPreview.PlacementMode.Tilling: tilling?.TryTill(placementTargetCoordinate,placementTargetPosition); break;
			case CharacterPlacementPreview.PlacementMode.Pond: pondDigging?.TryDig(placementTargetCoordinate,placementTargetPosition); break;
			case CharacterPlacementPreview.PlacementMode.Obstacle: obstaclePlacement?.TryPlace(placementTargetCoordinate,placementTargetPosition); break;
		}
		interactionHandMotion?.EndExternalInteraction();
	}
	/// <summary>
	/// Does nothing when no session is active or consumed.
	/// </summary>
	private void CancelPlacementPress() {
		if(!placementPressActive&&!placementLongPressConsumed) return;
		placementPressActive=false;
		placementLongPressConsumed=false;
		placementEligible=false;
		placementPressElapsed=0f;
		placementPressMode=CharacterPlacementPreview.PlacementMode.None;
		interaction?.HideActionProgress();
		interactionHandMotion?.EndExternalInteraction();
	}
	/// <summary>
	/// Hold placement applies only when the preview mode matches the tool the character is
	/// currently holding.
	/// </summary>
	private bool UsesPlacementHold(CharacterPlacementPreview.PlacementMode mode) { return mode==CharacterPlacementPreview.PlacementMode.Tilling&&tilling!=null&&tilling.IsHoldingTillingTool || mode==CharacterPlacementPreview.PlacementMode.Pond&&pondDigging!=null&&pondDigging.IsHoldingPondTool || mode==CharacterPlacementPreview.PlacementMode.Obstacle&&obstaclePlacement!=null&&obstaclePlacement.IsHoldingObstacleTool; }
	/// <summary>
	/// Example: Pond mode with no pond digging component gives 0, which is passed to
	/// ResolveInteractionDuration, or clamped to at least 0 when there is no interaction.
	/// </summary>
	private float GetPlacementDuration(CharacterPlacementPreview.PlacementMode mode) { float value=mode==CharacterPlacementPreview.PlacementMode.Tilling?tilling!=null?tilling.InteractionDuration:0f:mode==CharacterPlacementPreview.PlacementMode.Pond?pondDigging!=null?pondDigging.InteractionDuration:0f:mode==CharacterPlacementPreview.PlacementMode.Obstacle?obstaclePlacement!=null?obstaclePlacement.PlacementHoldDuration:0f:0f; return interaction!=null?interaction.ResolveInteractionDuration(value):Mathf.Max(0f,value); }
	/// <summary>
	/// A missing tool component gives an empty label.
	/// </summary>
	private string GetPlacementLabel(CharacterPlacementPreview.PlacementMode mode) { return mode==CharacterPlacementPreview.PlacementMode.Tilling?tilling!=null?tilling.InteractionLabel:string.Empty:mode==CharacterPlacementPreview.PlacementMode.Pond?pondDigging!=null?pondDigging.InteractionLabel:string.Empty:mode==CharacterPlacementPreview.PlacementMode.Obstacle?obstaclePlacement!=null?obstaclePlacement.PlacementActionLabel:string.Empty:string.Empty; }
	private static bool IsPointerOverUi() { return ExplorationGameplayHud.IsPointerOverHud(Input.mousePosition)||EventSystem.current!=null&&EventSystem.current.IsPointerOverGameObject(); }
	#endregion
}
}
