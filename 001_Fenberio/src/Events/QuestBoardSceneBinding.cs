/*
 * At Start, finds or creates the scene's QuestBoard and pushes the configured event and reward
 * prefabs into it. The search tries the cached board first, then any QuestBoard in the scene
 * including inactive ones, then the object named by sceneBoardObjectName, adding the component if
 * needed. It logs an error and returns null when all of these fail.
 */
using Fenberio.World;
using UnityEngine;

namespace Fenberio.Events
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Events/Quest Board Scene Binding")]
    public sealed class QuestBoardSceneBinding : MonoBehaviour
    {
        [SerializeField, Tooltip("场景内常驻告示 Mesh 的 GameObject 名称。优先使用已经挂有 QuestBoard 的对象。")]
        private string sceneBoardObjectName = "SM_Prop_RoadSign_01 (1)";
        [SerializeField] private WorldEventDefinition questEvent;
        [SerializeField] private WorldPickup itemDropPrefab;
        [SerializeField] private WorldPickup coinDropPrefab;

        private QuestBoard boundBoard;

        private void Start()
        {
            Bind();
        }

        public QuestBoard Bind()
        {
            if (boundBoard == null)
                boundBoard = FindObjectOfType<QuestBoard>(true);
            if (boundBoard == null && !string.IsNullOrWhiteSpace(sceneBoardObjectName))
            {
                // GameObject.Find only finds active objects, so an inactive sign with this name is
                // not found.
                GameObject boardObject = GameObject.Find(sceneBoardObjectName.Trim());
                if (boardObject != null)
                {
                    boundBoard = boardObject.GetComponent<QuestBoard>();
                    if (boundBoard == null)
                        boundBoard = boardObject.AddComponent<QuestBoard>();
                }
            }
            if (boundBoard == null)
            {
                Debug.LogError(
                    $"[QuestBoardSceneBinding] 找不到场景常驻任务告示 Mesh '{sceneBoardObjectName}'。请把该字段改为场景内实际对象名。",
                    this);
                return null;
            }

            // Configure runs on every Bind, cached board included, so calling Bind again reapplies
            // these settings and rebinds to the current QuestSystem.Instance.
            boundBoard.Configure(QuestSystem.Instance, questEvent, itemDropPrefab, coinDropPrefab);
            return boundBoard;
        }
    }
}
