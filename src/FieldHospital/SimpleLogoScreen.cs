/*
 * Shows logos when asked through UI events. Each logo fades in over fadeTime, holds for the
 * remaining time, then fades out, all measured in unscaled time. A skip event sets a flag that
 * every phase checks each frame, so the remaining phases are cut short and the logo is hidden at
 * the end.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class SimpleLogoScreen : MonoBehaviour
    {
        [SerializeField] private float fadeTime;
        [SerializeField] private Image[] logos;

        private bool skipped;

        private float skipTimer = 0.5f;

        private void Awake()
        {
            Events.UI.Other.OnShowSimpleLogo += OnShowLogo;
            Events.UI.Other.OnSkipSimpleLogo += OnSkipLogo;
        }

        private void OnDestroy()
        {
            Events.UI.Other.OnShowSimpleLogo -= OnShowLogo;
            Events.UI.Other.OnSkipSimpleLogo -= OnSkipLogo;
        }

        private void OnShowLogo(int logoID, float time)
        {
            StartCoroutine(ShowLogo(logoID, time));
        }

        private void OnSkipLogo()
        {
            // The flag is read by any ShowLogo coroutine that is running.
            skipped = true;
            skipTimer = 0.5f;
        }

        private IEnumerator ShowLogo(int id, float time)
        {
            // id must be a valid index into logos.
            var logo = logos[id];
            logo.color = Color.clear;
            logo.gameObject.SetActive(true);

            var timer = 0f;

            if (!skipped)
            {
                while (timer < fadeTime)
                {
                    timer += Time.unscaledDeltaTime;
                    // Alpha rises linearly: with fadeTime 0.5, alpha is 0.5 after 0.25 s.
                    logo.color = new Color(1f, 1f, 1f, timer / fadeTime);

                    if (skipped)
                    {
                        break;
                    }

                    yield return null;
                }
            }

            timer = 0f;

            if (!skipped)
            {
                // The hold lasts time minus both fades: time 5 with fadeTime 1 holds for 3 s, and
                // a time shorter than two fades skips the hold.
                while (timer < time - 2 * fadeTime)
                {
                    timer += Time.unscaledDeltaTime;

                    if (skipped)
                    {
                        break;
                    }

                    yield return null;
                }
            }

            timer = 0f;

            if (!skipped)
            {
                while (timer < fadeTime)
                {
                    timer += Time.unscaledDeltaTime;
                    logo.color = new Color(1f, 1f, 1f, 1f - timer / fadeTime);

                    if (skipped)
                    {
                        break;
                    }

                    yield return null;
                }
            }

            if (skipped)
            {
                timer = 0f;
                var startAlpha = logo.color.a;
                while (timer < skipTimer)
                {
                    timer += Time.unscaledDeltaTime;
                    logo.color = new Color(1f, 1f, 1f, Mathf.Lerp(startAlpha, 0f, timer / skipTimer));

                    if (skipped)
                    {
                        break;
                    }

                    yield return null;
                }
            }

            // The logo is hidden at the end whether or not it was skipped.
            logo.gameObject.SetActive(false);
        }
    }
}
