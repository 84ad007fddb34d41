/*
 * Holds one serialized rule for a spirit-state material boolean: whether to toggle a shader
 * keyword or write 0 or 1 to a float property, the name to use, and the value to apply while in
 * spirit state. Values come from the Inspector or from the constructor and are read-only through
 * the properties.
 */
using System;
using UnityEngine;

namespace Fenberio.Combat
{
    [Serializable]
    public sealed class SpiritMaterialBooleanOverride
    {
        [SerializeField]
        [Tooltip("ShaderKeyword toggles a shader keyword. FloatProperty writes 0 or 1 to a material property.")]
        private SpiritMaterialBooleanBinding binding = SpiritMaterialBooleanBinding.ShaderKeyword;

        [SerializeField]
        [Tooltip("Shader keyword or float property name, for example GHOST_ON.")]
        private string variableName = "GHOST_ON";

        [SerializeField]
        [Tooltip("Value applied while the character is in spirit state.")]
        private bool spiritValue = true;

        /// <summary>
        /// Keeps the field defaults, which is what Unity serialization and new list entries start
        /// from.
        /// </summary>
        public SpiritMaterialBooleanOverride()
        {
        }

        public SpiritMaterialBooleanOverride(
            string name,
            bool value,
            SpiritMaterialBooleanBinding targetBinding = SpiritMaterialBooleanBinding.ShaderKeyword)
        {
            variableName = name;
            spiritValue = value;
            binding = targetBinding;
        }

        public string VariableName => variableName;
        public SpiritMaterialBooleanBinding Binding => binding;
        public bool SpiritValue => spiritValue;
    }
}
