using System;


/// <summary>
/// Индикатор записи
/// </summary>
public interface ITrackingViewRecorder
{
  /// <summary>
  /// Будет вызвано, если кнопка закрыть была отжата
  /// </summary>
  event Action OnClose;

  /// <summary>
  /// Будет вызвано, если кнопка запись была отжата
  /// </summary>
  event Action OnRecord;

  /// <summary>
  /// Будет вызвано, если кнопка запись была отжата 
  /// при этом запись была активна
  /// </summary>
  event Action OnStop;

  /// <summary>
  /// Shows or hides the recording indicator.
  /// </summary>
  bool Visible { get; set; }

  /// <summary>
  /// Время записи текущего трека в секундах
  /// </summary>
  double RecordTime { get; set; }

  /// <summary>
  /// Redraws the indicator, for example after RecordTime changes.
  /// </summary>
  void RefreshUI();
}
