/*
 * ItemStack pairs a definition with a count. Set clears the item whenever the count is zero or
 * less, so a stored count is never negative.
 */
using System;
using UnityEngine;
namespace Fenberio.Inventory {
[Serializable] public sealed class ItemStack{[SerializeField] private ItemDefinition item;[SerializeField,Min(0)] private int amount;public ItemDefinition Item=>item;public int Amount=>amount;public bool IsEmpty=>item==null||amount<=0;internal void Set(ItemDefinition value,int count){item=count>0?value:null;amount=Mathf.Max(0,count);}}
}
