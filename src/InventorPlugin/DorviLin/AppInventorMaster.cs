/*
 * Builds the Inventor master client and keeps the user's e-mail. When a share mirror app connects,
 * a handler on its online event copies the message's email into UserEMail.
 */
using DorviLin;
using Microsoft.Win32;


namespace DorviLin {
  //--------------------------------------------------------------------------------
  /// <summary>
  /// Мастер копия плагина ревизто для Inventor
  /// </summary>
  class AppInventorMaster : AppCadMasterClient {
    /// <summary>
    /// Почта пользователя
    /// </summary>
    public string UserEMail { get; private set; }
    void webShareOnlineOnConnected(AppClient app) {
      // Only share mirrors carry the online event. Any other connected app passes through here
      // untouched.
      var share = app is AppShareMirrorClient;
      if (share) {
        (app as AppShareMirrorClient).eventOnOnline += (msgOnline) => {
          UserEMail = msgOnline.email;
		    };
	    }
    }

    public override void OnConnected(AppClient app)
    {
      base.OnConnected(app);
      webShareOnlineOnConnected(app);

    }

    //------------------------------
    public AppInventorMaster() :
      base(new AppConfig() {
        type = AppType.Inventor,
        major_version = 1,
        minor_version = 0,
        custom_id = GetClientRegestryName()

      }) {
      // An empty registry id is only logged, and construction still goes on.
      if (string.IsNullOrEmpty(config.custom_id))
        SLog.Write("AppInventorMaster init: cad_id is empty!");
    }
  }
}
