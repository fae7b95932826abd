using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Base;

namespace FieldHospital
{
    public class DensityVolumeManager : MonoBehaviour
    {
        public LocalVolumetricFog densityVolume;
        [SerializeField] float minFogDistance;
        [SerializeField] float maxFogDistance;
        [SerializeField] float fogChangeSpeed;

        private List<GasPointEffect> gasPoints;

        private bool duringAttack = false;
        private int activeGasPoints = 0;
        private float timer = 0f;

        private float currentFogDistance;

        private void Awake()
        {
            InitializeGasPoints();
        }
        private void Start()
        {
			currentFogDistance = densityVolume.parameters.meanFreePath;
			Events.Gameplay.Combat.OnGasAttack += OnGasAttack;
        }

        private void OnDestroy()
        {
            Events.Gameplay.Combat.OnGasAttack -= OnGasAttack;
        }

        private void Update()
        {
            UpdateTimer();
            UpdateFog();
            CheckPoints();
        }

        /// <summary>
        /// Metoda pobiera wszystkie efekty z dzieci tego obiektu i uzupelnia liste(gasPoints).
        /// Przy okazji blokuje wszystkie efekty ktore maja checkbox activated odznaczony, i blokuje uruchomienie w momentach gdzie nie ma ataku gazowego.
        /// </summary>
        private void InitializeGasPoints()
        {
            gasPoints = new List<GasPointEffect>();

            gasPoints
                .AddRange(GetComponentsInChildren<GasPointEffect>());

            foreach (GasPointEffect gasPoint in gasPoints)
            {
                if (!gasPoint.isActive)
                    gasPoint.effect.Stop();
            }
        }

        /// <summary>
        /// Event okreslajacy czy gaz jest wlaczony.
        /// </summary>
        private void OnGasAttack(bool isAttack)
        {
            duringAttack = isAttack;

            SetGasPointsToActive();

            if (!isAttack)
            {
                timer = 0f;
            }
        }

        /// <summary>
        /// Metoda sluzaca do aktualizacji timera na ktorego podstawie efektywanosc
        /// dzialania nastepuje po 50% systemow efektow.
        /// </summary>
        private void UpdateTimer()
        {
            if (duringAttack && activeGasPoints <= gasPoints.Count / 2)
                timer += Time.deltaTime;
        }

        /// <summary>
        /// Sluzy do ustawienia gazu w losowych miejscach. Automatycznie tworzy miejsca gdzie gaz nie moze sie uruchomic.
        /// metoda bazuje na integerach.
        /// </summary>
        private void SetGasPointsToActive()
        {
            if (activeGasPoints == gasPoints.Count / 2) 
                return;

            List<int> forbiddenPoints = ObjectPool.GetFromGenericPool<List<int>>();

            for (int i = 0; i < gasPoints.Count; i++)
            {
                forbiddenPoints.Add(i);
            }

            int returnGasPoints = gasPoints.Count / 2 - activeGasPoints;

            for (int i = 0; i < returnGasPoints; i++)
            {
                int random = Random.Range(0, gasPoints.Count - 1);

                gasPoints[random].delay = Random.Range(0f, 2f);

                gasPoints[random].shouldBeActive = true;
                forbiddenPoints.Remove(random);
            }

            ObjectPool.ReturnToGenericPool(forbiddenPoints);
        }

        /// <summary>
        /// Metoda udostepnia aktualizacje dla efektu wizualizacji gazy bojowego poprzez zmiane dystansu wolnej drogi densityVolume efektu gazu.
        /// </summary>
		private void UpdateFog()
        {
            if (duringAttack)
            {
                if (currentFogDistance > minFogDistance)
                {
                    currentFogDistance = Mathf.Max(currentFogDistance - fogChangeSpeed * Time.deltaTime, minFogDistance);
                    densityVolume.parameters.meanFreePath = currentFogDistance;
                }
            }
            else if (currentFogDistance < maxFogDistance)
            {
                currentFogDistance = Mathf.Min(currentFogDistance + fogChangeSpeed * Time.deltaTime, maxFogDistance);
                densityVolume.parameters.meanFreePath = currentFogDistance;
            }
        }

        /// <summary>
        /// Metoda sprawdza czy efekt w timerze przekracza delay efektu, jezeli to prawda i systemy nie sa juz wlaczone, nastepuje aktywacja i ilosc wlaczonych
        /// efektow powieksza sie o 1
        /// </summary>
        private void CheckPoints()
        {
            if (duringAttack)
            {
                if (activeGasPoints >= gasPoints.Count / 2) return;

                foreach (GasPointEffect p in gasPoints)
                {
                    if (timer > p.delay && p.shouldBeActive)
                    {
                        p.isActive = true;
                        p.shouldBeActive = false;
                        p.effect.Play();
                        activeGasPoints++;
                    }
                }
            }
            else
            {
                if (activeGasPoints == 0) return;

                foreach (GasPointEffect p in gasPoints)
                {
                    if (p.isActive)
                    {
                        p.isActive = false;
                        p.effect.Stop();
                        activeGasPoints--;
                    }
                }
            }
        }
    }
}
