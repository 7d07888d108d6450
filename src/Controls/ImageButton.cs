using System.Windows.Controls;

namespace MuLauncher.Controls
{
    // 图片按钮：图片素材缺失，按钮先以文字显示
    public class ImageButton : Button
    {
    }
}
