namespace FieldHospital
{
	/// <summary>
	/// Базовый класс для контроллеров, обрабатывающих состояние игрока.
	/// Контроллеры — внутренние компоненты игрока, могут включаться и выключаться в зависимости от его состояния.
	/// </summary>
	public abstract class PlayerController<T> where T : PlayerAgent
	{
		/// <summary>
		/// Контроллируемый агент.
		/// </summary>
		protected T Player { get; private set; }
		/// <summary>
		/// Включен ли этот контроллер сейчас.
		/// </summary>
		public bool Enabled { get; private set; } = false;

		public PlayerController(T agent)
		{
			Player = agent;
		}
		/// <summary>
		/// Метод инициализации контроллера при смене режима игрока.
		/// </summary>
		public abstract void Initialize();
		/// <summary>
		/// Метод деиницализации, при смене режима и выходе игрока из игры.
		/// </summary>
		public abstract void Dispose();
		/// <summary>
		/// Метод, вызываемый при включении контроллера.
		/// </summary>
		public abstract void OnEnable();
		/// <summary>
		/// Метод, вызываемый при выключении контроллера.
		/// </summary>
		public abstract void OnDisable();
		/// <summary>
		/// Внешний метод для включения.
		/// </summary>
		public void Enable()
		{
			// Repeated calls do nothing, so OnEnable runs only when Enabled changes from false to
			// true.
			if(Enabled)
				return;

			// The flag is set before the hook, so OnEnable already sees Enabled as true, and a
			// nested Enable call returns at once.
			Enabled = true;
			OnEnable();
		}
		/// <summary>
		/// Внешний метод для выключения.
		/// </summary>
		public void Disable()
		{
			if(!Enabled)
				return;

			// Likewise, OnDisable runs once per change and already sees Enabled as false.
			Enabled = false;
			OnDisable();
		}
	}
}
