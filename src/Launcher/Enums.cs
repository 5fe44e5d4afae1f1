namespace PelnoVio.Launcher
{
    /// <summary>Этап работы окна лаунчера.</summary>
    public enum Phase { Boot, Checking, NotInstalled, FoundClient, Downloading, Verifying, Extracting, Configuring, Finishing, Ready, Error }

    /// <summary>Кнопки окна лаунчера.</summary>
    public enum Btn
    {
        Primary, Play, Update, Repair, CheckFiles, Retry, Cancel, UseExisting, DownloadFresh, LauncherUpdate,
        Browse, OpenFolder, OpenLog, FitScreen, Shortcut, Site, Cabinet, Telegram, Minimize, Maximize, Close
    }

    /// <summary>Чем кончилось ожидание окна игры.</summary>
    public enum WaitKind { Window, Exited, ErrorWindow, Timeout }

    /// <summary>Графический вариант запуска игры.</summary>
    public enum GfxVariant { Native, Windowed, D3D11, FullscreenExclusive }

    /// <summary>Прогресс загрузки или проверки.</summary>
    public delegate void TransferProgressHandler(TransferProgress progress);
}
