using UnityEngine;
using aux;


// ВАЖНО: Скрипт должен быть размещён на объекте камеры, которую мы используем для наших интерьеров.


[RequireComponent(typeof(Camera))] // Компонент с этим скриптом нужно обязательно навешивать на камеру.
public sealed class SplashSkyboxController : MonoBehaviour {

// Синглтон для возможности обращения из скриптов, не подключённых к компонентам с источником сцены

    public static SplashSkyboxController Instance { get { return Singleton<SplashSkyboxController>.Instance; } }




// Три состояния:
//  [о] None  - состояние ещё не задано
//  [о] Off   - настройки сняты (skybox выключен, камера не ортографическая)
//  [о] On    - настройки применены (skybox включён, камера ортографическая)




    private Camera camera3d = null; // Кешированный компонент типа Camera этого игрового объекта.

    /// <summary>
    /// This must be assigned: Start, Activate and Deactivate dereference it without a check.
    /// </summary>
    [SerializeField]
    private Behaviour customSkyBox = null; // Компонент Skybox этой камеры.


    #region Источник скила

    /// <summary>
    /// None is neither on nor off, so the first assignment of Off or On always applies its
    /// settings.
    /// </summary>
    private StateEnum _state = StateEnum.None; // Состояние скила.

    public enum StateEnum { None = -1, Off = 0, On = 1 } // Перечисление возможных состояний.





    // Проверка камеры, на которой висит скрипт, на camera.orthographic и customSkyBox.enabled.
    // Если проверка сработала - помечаем состояние как On, не применяя настройки повторно.

    private void Start() {

      // Start only detects On. A camera found in any other setup stays None, so a later assignment
      // of Off still runs Deactivate.
      camera3d = GetComponent<Camera>(); // Ссылку обновляем на всякий случай.

      if (camera3d.orthographic && customSkyBox.enabled) _state = StateEnum.On; }





    #endregion




    #region Свойство, управляющее рисованием


    public StateEnum State { get { return _state; } // Свойство чтения _state.
                             set {                  // Свойство записи _state.
                                 if (_state == value) return; // Повторная запись того же состояния ничего не меняет.
                                 _state = value;
                                 // Assigning None also runs Deactivate, because only On counts as
                                 // activated.
                                 if (IsActivated) Activate(); else Deactivate();
                             } }
    public bool IsActivated { get { return State == StateEnum.On; } } // Свойство для внешнего пользования, чтобы убедиться, что настройки применены.




    /// <summary>
    /// This needs camera3d, which is cached in Start. A State change before Start reaches a null
    /// camera.
    /// </summary>
    private void Activate() { // Метод активации - применяем настройки.

        customSkyBox.enabled = true;
        camera3d.orthographic = true;
      }



    private void Deactivate() { // Метод деактивации - снимаем настройки.

        customSkyBox.enabled = false;
        camera3d.orthographic = false;
    }

    #endregion
}
