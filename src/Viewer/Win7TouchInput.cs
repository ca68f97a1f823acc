/*
 * Reports whether touch input should be used, caching the answer after the first check. IsExist
 * checks only on the Windows player or editor, combining Unity's touch support with a flag from
 * IsTouchForced, which scans the command-line arguments once.
 */
using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// Win7スマホ、タッチPC対応
/// </summary>
public static class Win7TouchInput
{
    // 判定結果をキャッシュする
    private static bool isCheckExist;
    private static bool isExist;
    private static bool? touchForced;

    /// <summary>
    /// Win7タッチ端末かどうか
    /// </summary>
    public static bool IsExist
    {
        get
        {
            if (!isCheckExist)
            {
                // On other platforms isCheckExist stays false, so this test repeats on every call
                // and isExist stays false.
                if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
                {
                    isExist = Input.touchSupported || IsTouchForced;
                    isCheckExist = true;
                    Debug.LogFormat("***************\nTouchInput exist: {0}\ntouchSupported: {1}, multiTouchEnabled: {2}\n Forced: {3}", isExist, Input.touchSupported, Input.multiTouchEnabled, IsTouchForced);
                }
            }
            return isExist;
        }
    }

    /// <summary>
    /// 強制的にタッチ入力オプション有効なら true
    /// </summary>
    static bool IsTouchForced
    {
        get
        {
            // 起動時から変わることないので1度判定したらキャッシュしておく.
            if (touchForced == null)
            {
                foreach (var a in SystemHelpers.CommandLineArgs)
                {
                    // Contains matches any substring, so an argument such as "--force-touch" also
                    // counts.
                    if (a.Contains("-force-touch"))
                    {
                        touchForced = true;
                        return (bool)touchForced;
                    }
                }
                // Reached only when no argument matched, including when the argument list is
                // empty.
                touchForced = false;
            }
            return (bool)touchForced;
        }
    }
}
