/*
 * Cycles through a list of GameObjects, keeping only the one at the current index active and
 * sending its name through outputName. Awake shows the first entry; Switch steps the index and
 * wraps at either end.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Renrotia
{
    [System.Serializable]
    public class UnityEventString : UnityEvent<string> { }

    public class ObjectsSwitcher : MonoBehaviour
    {
        public UnityEventString outputName;
        public List<GameObject> list;

        private int index = 0;

        /// <summary>
        /// Wrapping resets to the far end rather than taking a modulo. With three items, index 2
        /// plus 1 gives 0 and index 0 minus 1 gives 2, but index 2 plus 2 also gives 0.
        /// </summary>
        public void Switch(int delta)
        {
            index += delta;
            if (index > list.Count - 1)
                index = 0;
            if (index < 0)
                index = list.Count - 1;

            SwitchTo(index);
        }

        private void SwitchTo(int _index)
        {
            for (int i = 0; i < list.Count; i++)
            {
                list[i].SetActive(i == _index);
            }

            outputName?.Invoke(list[_index].name);
        }

        public void Awake()
        {
            SwitchTo(0);
        }
    }
}
