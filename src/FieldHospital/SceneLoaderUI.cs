/*
 * Drives a loading-screen slider from the scene loader's progress event, and turns on an optional
 * extra object when it wakes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class SceneLoaderUI : MonoBehaviour
    {
        [SerializeField] private Slider slider;
        [SerializeField] private GameObject loaderCamera;
        [SerializeField] private GameObject veryImportantLoadingWord;

        private void Awake()
        {
            Base.Events.Scene.OnLoadProgress += UpdateProgress;
            // The object is optional; a null reference is skipped.
            if (veryImportantLoadingWord)
            {
                veryImportantLoadingWord.SetActive(true);
            }
        }

        private void OnDestroy()
        {
            Base.Events.Scene.OnLoadProgress -= UpdateProgress;
        }

        private void UpdateProgress(float value)
        {
            slider.value = value;
        }
    }
}
