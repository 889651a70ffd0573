/*
 * Drives a loading popup with a label and a progress bar. Show activates it and Hide triggers
 * "Close"; the animation events OnShowComplete and OnHideComplete run the stored callbacks, and
 * the latter then deactivates the object.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace ELNOVIK.ExileSkies
{
    [Serializable]
    public sealed class UIPopupController : MonoBehaviour
    {
        [SerializeField]
        Text loadingLabel;
        [SerializeField]
        Slider loadingProgressBar;
        [SerializeField]
        Animator anim;

        /// <summary>
        /// Fade-In completed callback
        /// </summary>
        Action onFadeIn;
        /// <summary>
        /// Fade-Out completed callback
        /// </summary>
        Action onFadeOut;

        public void Show(Action onFadeIn = null)
        {
            // Only the latest callback is kept; another Show replaces an earlier one.
            this.onFadeIn = onFadeIn;
            gameObject.SetActive(true);
        }

        public void Hide(Action onFadeOut = null)
        {
            this.onFadeOut = onFadeOut;
            anim.SetTrigger("Close");
        }

        public void ChangeLoadingText(string newText)
        {
            loadingLabel.text = newText;
        }

        public void ModifyProgressBar(float newValue)
        {
            loadingProgressBar.value = newValue;
        }

        /// <summary>
        /// Called by Animator, after ShowWindow animation finished
        /// </summary>
        void OnShowComplete()
        {
            if (onFadeIn != null) onFadeIn();
        }

        /// <summary>
        /// Called by Animator, after HideWindow animation finished
        /// </summary>
        void OnHideComplete()
        {
            // The callback runs before the object is deactivated.
            if (onFadeOut != null) onFadeOut();
            gameObject.SetActive(false);
        }
    }
}
