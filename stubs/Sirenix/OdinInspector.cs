// Stand-in for Sirenix.OdinInspector: the value dropdown item types (the game uses no Odin attribute).
using System;
using System.Collections.Generic;

namespace Sirenix.OdinInspector
{
    internal interface IValueDropdownItem
    {
    }

    public struct ValueDropdownItem<T> : IValueDropdownItem
    {
        internal string Text;
        internal T Value;

        public ValueDropdownItem(string text, T value)
        {
            Text = text;
            Value = value;
        }

        public override string ToString() => Text ?? Value?.ToString() ?? string.Empty;
    }
}
