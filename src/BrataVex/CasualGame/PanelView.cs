/*
 * Turns every GameObject in otherPanels on when this component becomes enabled, and turns them all
 * off again when it is disabled.
 */
using UnityEngine;

namespace BrataVex.CasualGame
{
    public class PanelView : MonoBehaviour
    {
        [SerializeField]
        private GameObject[] otherPanels;

        public void OnEnable()
        {
            for (int i = 0; i < otherPanels.Length; i++)
            {
                otherPanels[i].SetActive(true);
            }
        }

        public void OnDisable()
        {
            for (int i = 0; i < otherPanels.Length; i++)
            {
                otherPanels[i].SetActive(false);
            }
        }
    }
}
