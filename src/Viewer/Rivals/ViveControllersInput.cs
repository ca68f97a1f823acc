/*
 * Reads the two SteamVR controllers each frame and turns their buttons into camera, menu and laser
 * commands. Start enables the component, the controller rig and a right-hand VRLazer only when
 * SteamVR is forced. It also subscribes to tracked-object index changes, which keep leftIndx and
 * rightIndx current. Update does nothing until both indexes are valid. It then handles the left
 * pad, trigger and menu and the right menu and pad, and finally steps the laser, whose LateUpdate
 * draws the ray. The override queries expose right-pad directions and the left grip through the
 * base class.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Valve.VR;
using aux;

//----------------------------------------
//        Подключить SteamVR
//----------------------------------------
public class ViveControllersInput : BaseVRControllersInput
{
  #region Fields

      AdvancedCamera advancedCamera;

      [SerializeField]
      private SteamVR_ControllerManager manager;
      [SerializeField]
      private LineRenderer lineRenderer;
      [SerializeField]
      private ViveLazerEndpoint reticleCanvasPrefab;

      private Transform raycastControllerTransform;

      /// <summary>
      /// -1 marks no controller; IndexValid rejects any index outside 0 to DevicesCount - 1.
      /// </summary>
      private int leftIndx = -1;
      private int rightIndx = -1;

      private VRLazer lazerClick;

  #endregion

  #region Unity


  private void Awake()
  {
      advancedCamera = GetComponent<AdvancedCamera>();
      // The laser is always cast from the right controller.
      raycastControllerTransform = manager.right.transform;
  }

  private void Start()
  {
        manager.gameObject.SetActive(VRManager.SteamVRForced);
      // This check throws even when SteamVR is not forced.
      if(reticleCanvasPrefab == null)
        {
            throw new Exception("vive reticle prefab is not set");
        }

      if (VRManager.SteamVRForced)
        {
            // Reads the indexes once now; the OnIndexChange handlers keep them current afterwards.
            RefreshControllersIndexes();

            var leftTrackObject = manager.left.gameObject.GetComponent<SteamVR_TrackedObject>();
            var rightTrackObject = manager.right.gameObject.GetComponent<SteamVR_TrackedObject>();

            leftTrackObject.OnIndexChange += RefreshControllersIndexes;
            rightTrackObject.OnIndexChange += RefreshControllersIndexes;

            var instance = Instantiate(reticleCanvasPrefab);
            // The lambdas read rightIndx at each call, so later index refreshes reach the laser.
            lazerClick = new VRLazer(instance, 
                                     lineRenderer,
                                     raycastControllerTransform, 
                                     () => TriggerDown(rightIndx), 
                                     () => TriggerPressed(rightIndx));
        }

      // Disabling the component stops Update and LateUpdate, which use lazerClick; the laser is
      // created only when SteamVR is forced.
      enabled = VRManager.SteamVRForced;
    } // Start()



  //------------------------------------
  // Это PUBLIC методы
  //------------------------------------
  public bool IsRaycastControllerPresent()
  {
      return IndexValid(leftIndx) && IndexValid(rightIndx);
  }

  public void ToggleRaycast(bool enabled)
  {
      if(lazerClick != null)
        {
            lazerClick.ToggleRaycast(enabled);
        }
  }

  public Ray GetRayFromController()
  {
      if(lazerClick != null)
        {
            return lazerClick.GetRayFromController();
        }

      // Without a laser, a default Ray with zero origin and direction is returned.
      return new Ray();
  }

  private void RefreshControllersIndexes()
  {
      bool hadCtrl = IndexValid(leftIndx) && IndexValid(rightIndx);

      var tLeft = manager.left.gameObject.GetComponent<SteamVR_TrackedObject>();
      var tRight = manager.right.gameObject.GetComponent<SteamVR_TrackedObject>();
      leftIndx = (int)tLeft.index;
      rightIndx = (int)tRight.index;
      Debug.LogWarning("left: " + leftIndx);
      Debug.LogWarning("right: " + rightIndx);

      bool hasCtrl = IndexValid(leftIndx) && IndexValid(rightIndx);
      // Raycast mode is refreshed only when the both-valid state flips. For example, left 1 and
      // right -1, then right 2, goes from false to true.
      if (hadCtrl != hasCtrl)
      {
          Singleton<VRManager>.Instance.RefreshRaycastMode();
      }
  }

    public override bool BothControllersIsActive()
    {
        return IndexValid(leftIndx) && IndexValid(rightIndx);
    }

  //------------------------------------
  // Команды взаимодействия
  //------------------------------------
  void Update()
    {
        // Nothing runs, the laser included, until both controllers have valid indexes.
        if (!BothControllersIsActive())
            return;

      if(MenuDown(leftIndx))
        {
          Singleton<FeaturesHlp>.Instance.FlyMode = !Singleton<FeaturesHlp>.Instance.FlyMode; 
        }

      if (PadPressed(leftIndx))
        { 
          var ax = PadValue(leftIndx); var y = ax.y; var x = ax.x;
         
          // Vertical wins whenever |y| > |x|, with no dead zone, while horizontal needs |x| > 0.2.
          // With FlyMode off, pad (0.1, 0.5) injects (0, 0.9).
          var sensAx = (Singleton<FeaturesHlp>.Instance.FlyMode)? 1f: 1.8f;
          // диагональ выравнивается по горизонтали или вертикали
          if (Mathf.Abs(y) > Mathf.Abs(x)) advancedCamera.InjectMovementAxis(new MovementAxis() { axis = new Vector2(0, sensAx * y) });
          else if (Mathf.Abs(x) > 0.2f) advancedCamera.InjectMovementAxis(new MovementAxis() { axis = new Vector2(sensAx * x, 0) });
        }

      // options menu

      if (TriggerPressed(leftIndx))
        {
          // Called every frame the left trigger is held.
          advancedCamera.SetFastMove();
        }
      
      if (MenuDown(rightIndx))
      {
          aux.Singleton<VRGUI>.Instance.ToggleGui();
      }

      #region Навигация правым тачпадом

      if (UseRightPadForNavigation)
      { 
        // Поворот 3d вида на 40 градусов в сторону нажатия
        if (PadDown(rightIndx))
        {
          var ax = PadValue(rightIndx); var y = ax.y; var x = ax.x;

          // Only a horizontal-dominant press beyond 0.35 turns the view 40 degrees about world up,
          // with the sign of x picking the side. A press at (0.2, 0.1) does nothing.
          if (Mathf.Abs(x) > Mathf.Abs(y) && Mathf.Abs(x) > 0.35f)
          {
            var tr = UnityHelpers.Camera3d.transform;
            Quaternion rot = Quaternion.AngleAxis(Mathf.Sign(x) * 40f, Vector3.up);

            UnityHelpers.SetCameraTransformation(tr.position, rot * tr.forward, Vector3.up); // Но верх мы не трогаем
          }
        }


        // Вверх: движение 3d камеры вверх
        // Вниз: движение 3d камеры вниз

        bool isRight;
        // Here isRight receives the top-half flag: true moves the camera up and false moves it
        // down, each frame the pad is held.
        if (RightPadActionVertical(PadPressed, out isRight))
        {
          if (isRight == true) advancedCamera.InjectViveControllerUp(); else
              advancedCamera.InjectViveControllerDown();
        }

        if (PadUp(rightIndx))
        {
          advancedCamera.InjectViveControllerPadUp();
        }
      } //if (UseRightPadForNavigation)

      #endregion

      lazerClick.Update();
  }

  void LateUpdate()
  {
      lazerClick.LateUpdate();
  }

  #endregion

  #region Отдельные взаимодействия с VR через команды PadDown, PadUp ...

  #region Общие методы

  /// <summary>
  /// Axis1 is the trigger and Axis0 the touchpad. GetPress is true while held; GetPressDown and
  /// GetPressUp are true only on the frame of change.
  /// </summary>
  bool TriggerPressed(int indx)
  {
    return SteamVR_Controller.Input(indx).GetPress(EVRButtonId.k_EButton_Axis1);
  }

  //-----------------------
  bool TriggerDown(int indx)
  {
      return SteamVR_Controller.Input(indx).GetPressDown(EVRButtonId.k_EButton_Axis1);
  }

  //-----------------------
  bool MenuDown(int indx)
  {
      return SteamVR_Controller.Input(indx).GetPressDown(EVRButtonId.k_EButton_ApplicationMenu);
  }

  //-----------------------
  bool PadPressed(int indx)
  {
      return SteamVR_Controller.Input(indx).GetPress(EVRButtonId.k_EButton_Axis0);
  }

  //-----------------------
  bool PadUp(int indx)
  {
      return SteamVR_Controller.Input(indx).GetPressUp(EVRButtonId.k_EButton_Axis0);
  }

  //-----------------------
  Vector2 PadValue(int indx)
  {
      return SteamVR_Controller.Input(indx).GetAxis(EVRButtonId.k_EButton_Axis0);
  }

  //------------------------
  bool PadDown(int indx)
  {
    return SteamVR_Controller.Input(indx).GetPressDown(EVRButtonId.k_EButton_Axis0);
  }

  public override bool RightPadTop_IsDown()
  {
    bool isTop;
    return RightPadActionVertical(PadDown, out isTop) && isTop == true;
  }

  public override bool RightPadBottom_IsDown()
  {
    bool isTop;
    return RightPadActionVertical(PadDown, out isTop) && isTop == false;
  }

  public override bool RightPadTop_Pressed()
  {
    bool isTop;
    return RightPadActionVertical(PadPressed, out isTop) && isTop == true;
  }

  public override bool RightPadBottom_Pressed()
  {
    bool isTop;
    return RightPadActionVertical(PadPressed, out isTop) && isTop == false;
  }

  public override bool RightControllerDpadDownRight()
  {
    bool isRight;
    return RightPadActionHorizontal(PadDown, out isRight) && isRight == true;
  }

  public override bool RightControllerDpadDownLeft()
  {
    bool isRight;
    return RightPadActionHorizontal(PadDown, out isRight) && isRight == false;
  }
  #endregion

  //--------------------------------------
  public override float GetRightControllerVertical()
  {
    // Returns the raw pad y while the pad is held, otherwise 0.
    int indx = rightIndx;
    if (!IndexValid(indx)) return 0;

    if (PadPressed(indx))
        return PadValue(indx).y;

    return 0;
  }

  //----------------------------------------------------------------------------
  // topPart определяется по вертикали: y > 0
  bool RightPadActionVertical(Func<int, bool> padPressAct, out bool topPart)
  { 
      // topPart defaults to true and stays true on every false return, so callers check the result
      // first.
      topPart = true;

      int indx = rightIndx;
      if (!IndexValid(indx)) return false;

      if (padPressAct(indx))
      {
          // Only a vertical-dominant press beyond 0.2 counts: (0.1, -0.5) returns true with
          // topPart false, and (0.3, 0.25) returns false.
          Vector2 ax = PadValue(indx);
          float y = ax.y, x = ax.x;

          // диагональ выравнивается по горизонтали или вертикали
          if (Mathf.Abs(y) > Mathf.Abs(x) && Mathf.Abs(y) > 0.2f)
          {
              topPart = (y > 0);

              return true;
          }
      }

      return false;
  }

  //----------------------------------------------------------------------------
  // rightPart определяется по горизонтали: x > 0
  bool RightPadActionHorizontal(Func<int, bool> padPressAct, out bool rightPart)
  {
      // Mirrors RightPadActionVertical on x; rightPart defaults to true.
      rightPart = true;

      int indx = rightIndx;
      if (!IndexValid(indx)) return false;

      if (padPressAct(indx))
      {
          Vector2 ax = PadValue(indx);
          float y = ax.y, x = ax.x;

          // диагональ выравнивается по горизонтали или вертикали
          if (Mathf.Abs(x) > Mathf.Abs(y) && Mathf.Abs(x) > 0.2f)
          {
              rightPart = (x > 0);

              return true;
          }
      }

      return false;
  }

  public override bool RightPadUp()
  {
      int indx = rightIndx;
      if (!IndexValid(indx)) return false;

      return PadUp(indx);
  }

  //-----------------------
  public override bool ClashTogglerDown()
  {
      // The clash toggle maps to a left grip press.
      return LeftGripDown();
  }

  public bool LeftGripDown()
  {
      if (!IndexValid(leftIndx))
          return false;

      return GripDown(leftIndx);
  }

  //-------------------
  bool GripDown(int indx)
  {
      return SteamVR_Controller.Input(indx).GetPressDown(EVRButtonId.k_EButton_Grip);
  }

  //---------
  bool IndexValid(int indx)
  {
      if (indx < 0 || indx >= SteamVR_Controller.DevicesCount)
          return false;

      return true;
  }
  #endregion
} // ViveControllersInput {...}
