/*
 * Displays a short message with an optional icon in a small window kept out of the taskbar, then
 * closes it automatically. The constructor sets the text, icon and optional parent, and setOffset
 * must be called before the window loads to shift it. On Loaded the window is centred over the
 * parent, or over the window position and size held in Config when no parent is given. A 200 ms
 * dispatcher timer then closes it once the elapsed timestamp difference exceeds duration.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Windows
{
	/// <summary>
	/// Toast.xaml 的交互逻辑
	/// </summary>
	public partial class Toast : Window
	{
		/// <summary>
		/// 成功图标
		/// </summary>
		public const int ICON_SUCCESS = 1;

		/// <summary>
		/// 错误图标
		/// </summary>
		public const int ICON_ERROR = 2;

		/// <summary>
		/// 信息图标
		/// </summary>
		public const int ICON_INFO = 3;

		/// <summary>
		/// Y轴偏移量，用于调整Toast窗口的垂直位置
		/// </summary>
		private int YOffset = 0;

		/// <summary>
		/// X轴偏移量，用于调整Toast窗口的水平位置
		/// </summary>
		private int XOffset = 0;

		/// <summary>
		/// 窗口显示持续时间（秒），控制Toast窗口显示多久后自动关闭
		/// </summary>
		private int duration = 1;

		/// <summary>
		/// 开始时间的时间戳，用于记录Toast窗口开始显示的时间
		/// </summary>
		private long start_time;

		/// <summary>
		/// 当前时间的时间戳，用于计算Toast窗口已经显示的时间
		/// </summary>
		private long now_time;

		/// <summary>
		/// 计时器，用于跟踪Toast窗口的显示时间并在指定时间后隐藏窗口
		/// </summary>
		private DispatcherTimer timer;

		/// <summary>
		/// 父窗口引用，用于控制Toast窗口的显示位置和关联关系
		/// </summary>
		private Window window;

		/// <summary>
		/// Toast构造函数
		/// </summary>
		/// <param name="content">消息内容</param>
		/// <param name="icon_type">图标类型，可选值为：ICON_SUCCESS（成功）、ICON_ERROR（错误）、ICON_INFO（信息），默认为ICON_SUCCESS</param>
		public Toast(string content, int icon_type = ICON_SUCCESS, Window window = null)
		{
			InitializeComponent();
			ShowInTaskbar = false;
			DataContext = this;
			TBL_Toast.Text = content;
			// Any icon_type other than the three constants leaves the icon image unset.
			if (icon_type == ICON_SUCCESS)
			{
				Img_Icon.Source = ThemeUtils.getBitmapImage("right_green");
			}
			else if (icon_type == ICON_ERROR)
			{
				Img_Icon.Source = ThemeUtils.getBitmapImage("x_green");
			}
			else if (icon_type == ICON_INFO)
			{
				Img_Icon.Source = ThemeUtils.getBitmapImage("warning");
			}

			// Only stored here; Window_Loaded reads it to choose the centring bounds.
			this.window = window;
		}

		/// <summary>
		/// 设置Toast窗体上下左右偏移(推荐使用，可以自动计算居中位置)
		/// </summary>
		/// <param name="x">偏移x</param>
		/// <param name="y">偏移y</param>
		public void setOffset(int x, int y)
		{
			YOffset = y;
			XOffset = x;
		}

		/// <summary>
		/// 窗体显示函数
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				//默认以配置中记录的窗口位置居中显示
				var userWidth = Config.curWinLeft; //窗口左边位置
				var userHeight = Config.curWinTop; //窗口上边位置
				var width = Config.curWinWidth;
				var height = Config.curWinHeight;
				// 如果指定了父窗口，则以父窗口位置居中显示toast
				if (window != null)
				{
					userWidth = window.Left;
					userHeight = window.Top;
					width = window.Width;
					height = window.Height;
				}

				var toast_width = Width;
				var toast_height = Height;
				// Example: a parent at Left 100 with Width 800 and a toast 200 wide gives 100 +
				// (800 - 200) / 2 = 400, before XOffset is added.
				var real_left = userWidth + (width - toast_width) / 2; //距离左面距离
				var real_top = userHeight + (height - toast_height) / 2; //距离上边距离
				Left = real_left + XOffset;
				Top = real_top + YOffset;
			}
			catch (Exception ex)
			{
				// A positioning failure is reported, but the timer still starts, so the toast
				// closes on schedule.
				MessageBox.Show(ex.Message);
			}

			start_time = DateTimeUtils.GetNowTimestamp();
			// The timer is built once per instance, so a repeated Loaded only resets start_time
			// and restarts it rather than adding another Tick handler.
			if (timer == null)
			{
				timer = new DispatcherTimer();
				timer.Tick += (ss, ee) =>
				{
					now_time = DateTimeUtils.GetNowTimestamp();
					// The comparison is strictly greater than on whole timestamps, so with
					// duration 1 the difference must reach 2; the 200 ms polling adds up to one
					// interval of delay on top.
					if (now_time - start_time > duration)
					{
						// Stopped before Close so no further tick runs against the closed window.
						timer.Stop();
						Close();
					}
				};
				timer.Interval = TimeSpan.FromMilliseconds(200);
			}

			timer.Start();
		}
	}
}
