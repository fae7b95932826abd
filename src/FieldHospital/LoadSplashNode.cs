/*
 * Plays a video clip with an FMOD sound event as a cinematic, driven by a tick loop until the clip
 * ends, fails or is skipped. Begin sets the cinematic pause and takes the clip and sound from
 * either a combat cinematic container or the separate Splash and SoundEvent inputs. It then
 * prepares a video player and a fresh event emitter on the camera, keeps them in node state and
 * starts ticking. Tick starts playback once the video is prepared and calls Finish when it stops,
 * and Finish undoes what Begin set up. Pause changes and skip input arrive through subscribed
 * events.
 */
using System;
using System.Collections.Generic;
using Base;
using static FieldHospital.CombatCinematicContainer;
using FMODUnity;
using FSM;
using UnityEngine;
using UnityEngine.Video;
using GameEvents = Base.Events;
using Node = FSM.Node;

namespace FieldHospital
{
    public class LoadSplashNode :
        ActionNode,
        ITickableNode,
        IEventNode
    {
        #region Private Fields

        /// <summary>
        /// This flag is static, so one error flag is shared by every instance: Begin clears it,
        /// OnError sets it, and Tick reads it to abort.
        /// </summary>
        private static bool _errorOccured;
        /// <summary>
        /// This is the node-state key for the event emitter, built from the node name so it stays
        /// apart from the video player saved under the default key.
        /// </summary>
        private string _emitterName;
        /// <summary>
        /// Set on the first skip input and not reset anywhere in this class, so the first skip
        /// press is swallowed and only a later one skips.
        /// </summary>
        private bool firstClick;

        /// <summary>
        /// This flag key is set when a game is loaded, and Tick checks it to stop ticking.
        /// </summary>
        private string _gameJustLoadedFlag;

        #endregion

        #region Constructors

        public LoadSplashNode(NodeData data)
            : base(data)
        {
            // For a node named Intro, the keys become IntroSound and Intro_gameJustLoaded.
            _emitterName = this.Name + "Sound";
            _gameJustLoadedFlag = this.Name + "_gameJustLoaded";
        }

        #endregion

        #region Implemented Methods

        protected override void CreateEvents()
        {
            base.CreateEvents();
            // These keys match the OutConnectors names and the strings passed to RaiseEvent.
            _events["vidReady"] = new List<Action>();
            _events["onSkip"] = new List<Action>();
        }

        public override void Begin()
        {
            base.Begin();
            // This cinematic pause marker is lifted again in Finish.
            GameSpeedManager.Pause(GameSpeedManager.PauseType.Cinematic, false);
            // Clearing the shared flag here stops an error left over from an earlier run from
            // ending this one on its first tick.
            _errorOccured = false;
            // Selection stays blocked until Finish sets this back to false.
            PlayerCursorController.ForcedBlockSelection = true;
            var combatCinematicContainer = GetLinkedObject("CombatCinematic") as CombatCinematic;
            VideoClip clip;
            string soundEvent;
            // When a container is linked, it wins and the Splash and SoundEvent inputs are not
            // read.
            if (combatCinematicContainer != null)
            {
                
                clip = combatCinematicContainer.clip;
                soundEvent = combatCinematicContainer.soundEvent;
            }
            else
            {
                clip = GetLinkedObject("Splash") as VideoClip;
                soundEvent = GetLinkedString("SoundEvent");
            }

            // When no RTS camera exists, the object named Main Camera is used instead.
            GameObject rtsCamera = RTSCamera.GameCamera == null ? GameObject.Find("Main Camera") : RTSCamera.GameCamera.gameObject;
            
            // The HUD video player is preferred. Otherwise the camera's own VideoPlayer is used,
            // and failing that a new one is added that draws on the camera's near plane at full
            // opacity without playing on awake.
            VideoPlayer videoPlayer = HUDVideo.VideoPlayer == null ? rtsCamera.GetComponent<VideoPlayer>() : HUDVideo.VideoPlayer;
            if (!videoPlayer)
            {
                videoPlayer = rtsCamera.AddComponent<VideoPlayer>();
                videoPlayer.playOnAwake = false;
                videoPlayer.renderMode = VideoRenderMode.CameraNearPlane;
                videoPlayer.targetCameraAlpha = 1.0f;
            }

            // If the player sits on an object with a HUD state toggle, that object is activated so
            // the video can show.
            HUDControllerStateToggle tog = videoPlayer.gameObject.GetComponent<HUDControllerStateToggle>();
            if (tog != null)
            {
                tog.gameObject.SetActive(true);
            }
            
            // Any emitter already on the camera is destroyed and replaced, so the new event
            // reference goes onto a new component.
            var eventEmitter = rtsCamera.GetComponent<StudioEventEmitter>();
            if (eventEmitter)
            {
                UnityEngine.Object.Destroy(eventEmitter);
            }
            eventEmitter = rtsCamera.AddComponent<StudioEventEmitter>();
            
            videoPlayer.clip = clip;
            // Prepare loads the clip asynchronously, and Tick polls isPrepared before starting
            // playback.
            videoPlayer.Prepare();
            // Finish removes this handler, so errors reach the node only while it runs.
            videoPlayer.errorReceived += OnError;
            eventEmitter.Preload = true;
            eventEmitter.EventReference = new EventReference()
            {
                Guid = RuntimeManager.PathToGUID(soundEvent)
            };

            // Node state now holds the video player under the default key, the emitter under
            // _emitterName, a hold time and an unnamed flag for playback having started.
            NodeThread.Current.StartTicking(this);
            Save(videoPlayer);
            Save(eventEmitter, _emitterName);
            Save(0.2f); // hold time
            // This unnamed flag records whether playback has started and stays false until the
            // video is prepared.
            SaveFlag(false);
            GameEvents.Generic.Cinematics.OnCinematicStarted.Invoke(videoPlayer);
            NodeThread.Current.SubscribeToEvent(Events.Player.Input.OnSkipCinematic, this, OnSkip);
            NodeThread.Current.SubscribeToEvent(Base.Events.Generic.Time.OnPauseMaskChanged, this, OnPause);
            // Subtitles are only prepared here, and Tick starts showing them when playback begins.
            GameEvents.Generic.Subtitles.OnPrepareSubtitles.Invoke(GetLinkedObject("Subtitles") as SubtitlesResource);
        }

        /// <summary>
        /// Skip needs two presses: the first only sets firstClick, and any later one raises onSkip
        /// and finishes the node.
        /// </summary>
        void OnSkip()
        {
            if (!firstClick)
            {
                firstClick = true;
                return;
            }
            RaiseEvent("onSkip");
            Finish();
        }

        /// <summary>
        /// The ordinary Cinematic marker set in Begin is not checked, so the video keeps playing
        /// under it and pauses only for a menu or a hard cinematic.
        /// </summary>
        bool ShouldVideoBePaused => GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.Menu) ||
                                    GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.HardCinematic);

        /// <summary>
        /// When the pause mask changes, the video and sound are paused or resumed together to match
        /// ShouldVideoBePaused. They are touched only when the player's paused state differs from
        /// it.
        /// </summary>
        void OnPause()
        {
            Load(out VideoPlayer vidPlayer);
            // Returns early when no video player has been saved in node state.
            if (vidPlayer == null)
            {
                return;
            }
            Load(out StudioEventEmitter emitter, _emitterName);
            if (vidPlayer.isPaused != ShouldVideoBePaused)
            {
                if (vidPlayer.isPaused)
                {
                    vidPlayer.Play();
                    emitter.Unpause();
                }
                else
                {
                    vidPlayer.Pause();
                    emitter.Pause();
                }
            }
        }

        
        /// <summary>
        /// This handler only records the error, and the next Tick acts on it.
        /// </summary>
        void OnError(VideoPlayer source, string message)
        {
            _errorOccured = true;
            Debug.LogError(message);
        }

        /// <summary>
        /// Runs when a game is loaded and sets the just-loaded flag, so the next Tick stops ticking
        /// without touching the video.
        /// </summary>
        void ITickableNode.OnGameLoaded()
        {
            SaveFlag(true, _gameJustLoadedFlag);
        }

        /// <summary>
        /// On each tick the node stops after a load and finishes on error. It starts playback once
        /// the video is prepared and finishes once playback stops outside a menu or hard pause.
        /// Before the player agent is initialised, it also polls for skip input.
        /// </summary>
        public void Tick()
        {
            LoadFlag(out bool justLoaded, _gameJustLoadedFlag);
            if (justLoaded)
            {
                NodeThread.Current.StopTicking(this);
                return;
            }
            Load(out VideoPlayer videoPlayer);
            // An error still raises vidReady, so the graph moves on past the video.
            if (_errorOccured)
            {
                RaiseEvent("vidReady");
                Finish();
                return;
            }

            LoadFlag(out bool playbackStarted);
            // Before playback, a clip still preparing just waits, while a null clip can never
            // prepare and is treated as a finished video.
            if (!playbackStarted)
            {
                if (videoPlayer.isPrepared)
                {
                    // Post-processing is off during playback, and Finish switches it back on.
                    GameEvents.Generic.Visual.OnTogglePP.Invoke(false);
                    SaveFlag(true);
                    GameEvents.Generic.Subtitles.OnStartDisplayingSubtitles.Invoke();
                    videoPlayer.Play();
                    // This key equals _emitterName.
                    Load(out StudioEventEmitter emitter, Name + "Sound");
                    emitter.Play();
                    RaiseEvent("vidReady");
                }
                else if (videoPlayer.clip == null)
                {
                    RaiseEvent("vidReady");
                    Finish();
                }
            }
            else
            {
                // Once started, the video counts as done when it is not playing and no menu or
                // hard pause is holding it, so a pause does not end it early.
                if (!videoPlayer.isPlaying && !ShouldVideoBePaused)
                {
                    Finish();
                }
            }

            // Before the player agent is initialised, skip input is polled directly and ends the
            // video at once, without the two-press rule of OnSkip.
            if (!PlayerAgent.Initialized && PlayerAgentBase.IsSkipButtonPressed(out bool _))
            {
                RaiseEvent("onSkip");
                Finish();
            }

            // The hold time counts down in unscaled time, so game pauses do not slow it. It is
            // saved only while positive, so the stored value stops at its last positive value, for
            // example 0.2 minus however many frames have passed.
            Load (out float _holdTimer);
            _holdTimer -= Time.unscaledDeltaTime;
            if (_holdTimer > 0)
                Save(_holdTimer);
        }

        /// <summary>
        /// Reverses Begin: stops subtitles, video and sound, announces the end of the cinematic and
        /// stops ticking. It then restores post-processing, drops both event subscriptions,
        /// unblocks selection and lifts the cinematic pause before ending the node.
        /// </summary>
        void Finish()
        {
            GameEvents.Generic.Subtitles.OnStopDisplayingSubtitles.Invoke();
            Load(out VideoPlayer vidPlayer);
            vidPlayer.errorReceived -= OnError;
            vidPlayer.Stop();
            Load(out StudioEventEmitter emitter, _emitterName);
            emitter.Stop();
            GameEvents.Generic.Cinematics.OnCinematicEnded.Invoke(vidPlayer);
            NodeThread.Current.StopTicking(this);
            GameEvents.Generic.Visual.OnTogglePP.Invoke(true);
            NodeThread.Current.UnsubscribeFromEvent(Events.Player.Input.OnSkipCinematic, this);
            NodeThread.Current.UnsubscribeFromEvent(Base.Events.Generic.Time.OnPauseMaskChanged, this);
            PlayerCursorController.ForcedBlockSelection = false;
            GameSpeedManager.Unpause(GameSpeedManager.PauseType.Cinematic);
            End();
        }

        public void OnGameSave() { }

        /// <summary>
        /// When a game is loaded with this node running, the node ends at once instead of resuming
        /// the video.
        /// </summary>
        void IEventNode.OnGameLoaded()
        {
            End();
        }
        #endregion

        #region Properties
        #endregion

        #region Editor

        static bool EditorOnly => true;

        static string EditorType => "FSM.ActionNodeEditor";

        static List<KeyValuePair<string, Type>> InConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                list.Add(new KeyValuePair<string, Type>("CombatCinematic", typeof(CombatCinematic)));
                list.Add(new KeyValuePair<string, Type>("Splash", typeof(VideoClip)));
                list.Add(new KeyValuePair<string, Type>("Subtitles", typeof(SubtitlesResource)));
                list.Add(new KeyValuePair<string, Type>("SoundEvent", typeof(string)));
                return list;
            }
        }

        static List<KeyValuePair<string, Type>> OutConnectors
        {
            get
            {
                var list = new List<KeyValuePair<string, Type>>();
                // vidReady fires when playback starts, or instead of playback when the clip is
                // missing or an error occurs.
                list.Add(new KeyValuePair<string, Type>("vidReady", typeof(Action)));
                list.Add(new KeyValuePair<string, Type>("onSkip", typeof(Action)));
                return list;
            }
        }

        #endregion
    }
}
