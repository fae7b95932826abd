/*
 * Controls the splash screen and menu canvas groups. Start and a scene reset caused by a user
 * change both reset them so that the splash is opaque and interactive and the menu is invisible.
 * CloseIntro starts a coroutine that fades the splash out and the menu in each frame; when it
 * finishes it switches interactivity and raycasts over and sets FirstInputPressed and clears
 * SplashscreenOn, which MainMenu reads to gate its input.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Base;

namespace FieldHospital
{
    public class MenuCameraManager : MonoBehaviour
    {
        [SerializeField] private CanvasGroup _menuUI;
        [SerializeField] private CanvasGroup _splashScreen;
        
        float _cameraTransitionSpeed = 3f;
        float _targetTransitionSpeed = 10f;
        float _splashScreenHidingSpeed = 4f;
        
        private Camera _camera;
        private bool _isCameraMoving;
        private bool _splashScreenOn;

        private Vector3 _targetCameraPosition;
        private Vector3 _previousTarget;
        private Vector3 _lerpedTarget;
        private float _targetCameraOrtoSize;

        private System.Action OnUpdate;
        public bool SplashscreenOn => _splashScreenOn;

        public bool FirstInputPressed { get; private set; }

        private void Awake()
        {
            // Subscribed here and removed in OnDestroy, so a destroyed manager stops receiving
            // resets.
            Base.Events.Scene.OnResetDueToUserChangeRequest += OnResetSceneRequest;
        }
        
        private void Start()
        {
            Initialize();
        }
        
        private void OnDestroy()
        {
            Base.Events.Scene.OnResetDueToUserChangeRequest -= OnResetSceneRequest;
        }
        
        private void Initialize()
        {
            _camera = Camera.main;
            _splashScreen.gameObject.SetActive(true);
            _splashScreen.alpha = 1f;
            _splashScreen.blocksRaycasts = true;
            _splashScreen.interactable = true;
            _menuUI.alpha = 0;
            _menuUI.interactable = false;
            _menuUI.blocksRaycasts = false;
            // Clearing these makes MainMenu wait for a first input again after a reset.
            FirstInputPressed = false;
            _splashScreenOn = true;
        }

        private void OnResetSceneRequest()
        {
            Initialize();
        }
        
        private void Update()
        {
            OnUpdate?.Invoke();
        }
        
        public void TriggerCameraTransition(MenuCameraPosition newCameraPosition)
        {
            
        }

        private void MoveCamera()
        {
            
        }

        public void CloseIntro()
        {
            StartCoroutine(HideSplashScreen());
        }
        
        private IEnumerator HideSplashScreen()
        {
            // At speed 4 and 60 fps each frame removes about 6.7% of the remaining alpha, so the
            // fade from 1 to 0.05 takes about 43 frames, roughly 0.7 s. It uses scaled time, so a
            // time scale of 0 stalls it.
            while (_splashScreen.alpha > 0.05f)
            {
                _splashScreen.alpha = Mathf.Lerp(_splashScreen.alpha, 0, Time.deltaTime * _splashScreenHidingSpeed);
                _menuUI.alpha = Mathf.Lerp(_menuUI.alpha, 1, Time.deltaTime * _splashScreenHidingSpeed);
                yield return null;
            }
            
            // Lerping never reaches its target exactly, so the final values are set outright.
            _splashScreen.alpha = 0.0f;
            _splashScreen.blocksRaycasts = false;
            _splashScreen.interactable = false;
            _menuUI.alpha = 1.0f;
            _menuUI.interactable = true;
            _menuUI.blocksRaycasts = true;
            FirstInputPressed = true;
            _splashScreenOn = false;
        }
    }
}
