/*
 * A UserControl showing one notice line: SetText fills the NoticeText element and SetTag stores an
 * int on it.
 */
using System;
using System.Windows.Controls;

namespace MuLauncher.Controls
{
    public partial class NoticeCell : UserControl
    {
        public NoticeCell()
        {
            InitializeComponent();
        }

        public void SetText(String text)
        {
            NoticeText.Content = text;
        }

        public void SetTag(int tag)
        {
            NoticeText.Tag = tag;
        }
    }
}
