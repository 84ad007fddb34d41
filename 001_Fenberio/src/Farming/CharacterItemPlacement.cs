/*
 * Places a copy of a prefab in the world only when the character's selected inventory stack holds
 * an item of the required kind, and uses up that item as part of the placement. If the inventory
 * reference is unset, it is filled from a CharacterInventory on the same GameObject in Awake, in
 * OnValidate and at the start of each placement. TryPlace creates the instance first and consumes
 * the item second. If consumption fails, the new instance is destroyed, so a successful call
 * always pairs one object with one spent item.
 */
using Fenberio.Exploration;
using Fenberio.Inventory;
using UnityEngine;

namespace Fenberio.Farming
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Fenberio/Character/Character Item Placement")]
    public sealed class CharacterItemPlacement : MonoBehaviour, ICharacterControl
    {
        [SerializeField]
        private CharacterInventory inventory;

        private void Awake()
        {
            ResolveReferences();
        }

        private void OnValidate()
        {
            ResolveReferences();
        }

        public bool TryPlace<T>(
            ItemKind requiredItemKind,
            T prefab,
            Vector3 worldPosition,
            Quaternion worldRotation,
            Transform parent,
            out T instance,
            out ItemDefinition consumedItem)
            where T : Component
        {
            instance = null;
            consumedItem = null;
            // Resolving again here lets a call made before Awake still find the sibling inventory.
            ResolveReferences();

            if (inventory == null || prefab == null || !IsHolding(requiredItemKind))
            {
                return false;
            }

            // The kind check above only reads the stack; the actual removal happens in
            // TryConsumeSelected below and can still fail.
            instance = Instantiate(prefab, worldPosition, worldRotation, parent);
            if (instance != null && inventory.TryConsumeSelected(requiredItemKind, out consumedItem))
            {
                return true;
            }

            // In play mode Destroy removes the object at the end of the frame; outside play mode
            // Unity requires DestroyImmediate instead.
            if (instance != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(instance.gameObject);
                }
                else
                {
                    DestroyImmediate(instance.gameObject);
                }
            }

            instance = null;
            return false;
        }

        /// <summary>
        /// Returns false for a missing inventory, no selected stack, an empty stack or a stack
        /// without an item definition.
        /// </summary>
        private bool IsHolding(ItemKind kind)
        {
            ItemStack stack = inventory != null ? inventory.SelectedStack : null;
            return stack != null
                && !stack.IsEmpty
                && stack.Item != null
                && stack.Item.Kind == kind;
        }

        private void ResolveReferences()
        {
            if (inventory == null)
            {
                inventory = GetComponent<CharacterInventory>();
            }
        }
    }
}
