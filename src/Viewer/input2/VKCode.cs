namespace input2
{
    // MSDN Virtual Keycodes
    public enum VKCode : byte
    {
        VK_BROWSER_BACK = 0xA6, //BrowserBack
        VK_BROWSER_FORWARD = 0xA7, //BrowserForward
    };
}
