/*
 * A frameless loading window that draws progress as a row of identical images in a grid and
 * rotates tip text every five seconds. InitProgress adds one column and one image per segment. The
 * Value setter calls Refresh, which shows images from left to right up to the current percentage.
 * A WinForms timer started in InitUI cycles the tips and is disposed in OnClosed, and SetWaitStr
 * replaces the waiting caption.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace MuLauncher
{
    public partial class ProgressWindow_norvefen : Window {
        private double _value = 0.00;   //设置/获取 进度值
        private double _maximum = 100.00;//设置/获取 进度条最大值
        private double _minimum = 0.00;//设置/获取 进度条最小值
        private System.Windows.Forms.Timer _tipsTimer;
        /// <summary>
        /// Only setting Value redraws, so set Maximum and Minimum first; changing them alone leaves
        /// the images as they were.
        /// </summary>
        public double Value
        {
            set
            {
                _value = value;
                Refresh();
            }
            get
            {
                return _value;
            }
        }
        public double Maximum
        {
            set
            {
                _maximum = value;
            }
            get
            {
                return _maximum;
            }
        }
        public double Minimum
        {
            set
            {
                _minimum = value;
            }
            get
            {
                return _minimum;
            }
        }

        /// <summary>
        /// Number of image segments; 70 gives each segment about 1.43 percent.
        /// </summary>
        private int _count = 70;
        private List<Image> childList = new List<Image>();
        private Int32 _tipsIndex = 0;
        private string[] _tipsList = {
            "仓库管理员正在整理仓库",
            "铁匠正在打造装备",
            "老板娘正在酿酒"};

        public ProgressWindow_norvefen() {
            InitializeComponent();
            ShowInTaskbar = false;
            InitUI();
        }

        private void InitUI() {
            _tipsTimer = new System.Windows.Forms.Timer();
            _tipsTimer.Tick += new EventHandler(this.HandleTipsTime);
            _tipsTimer.Interval = 5000;
            _tipsTimer.Enabled = true;
            _tipsTimer.Start();
            InitProgress();
            RefreshTips();
            Wait.Content = "请 稍 等 ......";
        }

        private void InitProgress()
        {
            for (int i = 0; i < _count; i++)
            {
                ColumnDefinition column = new ColumnDefinition();
                ImageGrid.ColumnDefinitions.Add(column);
                Image img = new Image();
                img.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/res_public/bg_jindt_02.png"));
                childList.Add(img);
                ImageGrid.Children.Add(img);
                Grid.SetColumn(img, i);
            }
        }

        private void Refresh()
        {
            double per = 0.00;
            // When the range is zero or negative, per stays 0 and every image is hidden.
            if (_maximum - _minimum > 0)
            {
                // Example with a range of 0 to 100: a value of 50 gives per 50, and step is 100/70
                // ≈ 1.4286, so image i shows while (i+1)·1.4286 ≤ 50, which is the first 35
                // images. Ceiling rounds 0.1 up to 1, which is still below one step, so nothing
                // shows.
                per = Math.Ceiling((_value - _minimum) / (_maximum - _minimum) * 100);
            }
            double step = 100.00 / _count;
            for (int i=0; i< _count; i++)
            {
                Image img = childList[i];
                img.Visibility = (i + 1) * step <= per ? Visibility.Visible : Visibility.Hidden;
            }
        }

        private void RefreshTips()
        {
            Tips.Content = _tipsList[_tipsIndex];
        }

        public void HandleTipsTime(Object myObject, EventArgs myEventArgs)
        {
            // Wraps back to the first tip after the last one.
            _tipsIndex = _tipsIndex + 1 < _tipsList.Length ? _tipsIndex + 1 : 0;
	        RefreshTips();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try{ this.DragMove(); }
            catch{}
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposing stops the timer, so its ticks no longer reach this closed window.
            _tipsTimer.Dispose();
            base.OnClosed(e);
        }

        public void SetWaitStr(string str)
        {
            this.Wait.Content = str;
        }
    }
}
