/*
 * Code-behind for a WPF user-center control that acts as its own binding source, exposing plan
 * options, two rows of sign-in days, a consecutive-days label and user info. The host calls doInit
 * with the main window each time the page is shown. The first call builds the plan and sign-in
 * lists, and later calls only refresh user info. Account data comes from
 * Config.get().UserBaseInfo. A sign-in click marks the day at once, asks the server, and on
 * success stores the new score and streak, saves config and broadcasts an update that makes the
 * control refresh its user info. Plan and recharge clicks open the pricing page in the browser.
 */
#region using

using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using static AIDesktopTools.Utils.HttpUtils;
using AIDesktopTools.Windows;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

#endregion

namespace AIDesktopTools.Modules;

/// <summary>
/// UserCenter.xaml 的交互逻辑
/// </summary>
public partial class UserCenter : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Stays true until the first doInit, so the plan and sign-in lists are built only once.
    /// </summary>
    private bool isFirstInit = true;
    private MainWindow mainWindow;
    private EN_NotificationPanel notificationPanel;
    /// <summary>
    /// Used only by the sign-in click to send the sign request.
    /// </summary>
    private ServerAPI serverAPI = new ServerAPI();

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The setter raises PropertyChanged only when a different collection is assigned. Clear and
    /// Add calls on the same instance rely on ObservableCollection's own change events instead.
    /// </summary>
    public ObservableCollection<RechargeOptionData> RechargeOptionDatas { 
        get => _rechargeOptionDatas;
        set
        {
            if (_rechargeOptionDatas != value)
            {
                _rechargeOptionDatas = value;
                OnPropertyChanged(nameof(RechargeOptionDatas));
            }
        } 
    }
    private ObservableCollection<RechargeOptionData> _rechargeOptionDatas = new();

    /// <summary>
    /// Holds the localized, formatted label text, not the raw day count.
    /// </summary>
    private string conSignDays { get; set; } = "";
    public string ConSignDays
    {
        get => conSignDays;
        set
        {
            if (conSignDays != value)
            {
                conSignDays = value;
                OnPropertyChanged(nameof(ConSignDays));
            }
        }
    }

    /// <summary>
    /// Days 1 to 5 go here and days 6 and 7 go in SignInfoList2, so the week is shown as two rows.
    /// </summary>
    public ObservableCollection<SignInInfo> SignInfoList1
    {
        get => _signInfoList1;
        set
        {
            if (_signInfoList1 != value)
            {
                _signInfoList1 = value;
                OnPropertyChanged(nameof(SignInfoList1));
            }
        }
    }
    private ObservableCollection<SignInInfo> _signInfoList1 = new();

    public ObservableCollection<SignInInfo> SignInfoList2
    {
        get => _signInfoList2;
        set
        {
            if (_signInfoList2 != value)
            {
                _signInfoList2 = value;
                OnPropertyChanged(nameof(SignInfoList2));
            }
        }
    }
    private ObservableCollection<SignInInfo> _signInfoList2 = new();

    public UserInfo UserInfo 
    { 
        get => userInfo; 
        set
        {
            if (userInfo != value)
            {
                userInfo = value;
                OnPropertyChanged(nameof(UserInfo));
            }
        }
    }
    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    private UserInfo userInfo = new UserInfo();

    public UserCenter()
    {
        InitializeComponent();
        // Binding to itself lets the XAML bind straight to these properties.
        DataContext = this;
    }

    public void doInit(MainWindow mainWindow)
    {
        // Stored first because the logout and feedback handlers need it, even on later calls.
        this.mainWindow = mainWindow;

        ShowNotificationPanel(mainWindow);

        if (!isFirstInit)
        {
            updateUserInfo();
            return;
        }
        isFirstInit = false;

        updateUserInfo();
        initUserPlanList();

        initSignList();
    }

    /// <summary>
    /// The panel is created once and reused, but it is attached to the window and re-initialized on
    /// every call.
    /// </summary>
    public void ShowNotificationPanel(MainWindow mw)
    {
        if (notificationPanel == null)
        {
            notificationPanel = new EN_NotificationPanel();
        }
        mw.SetColWindowContent(notificationPanel);
        notificationPanel.Init();
        mw.showExpendIcon(true);
    }

    #region sign

    /// <summary>
    /// Reads the SignInfos JSON keyed by day number "1" to "7", each with is_signed and score. A
    /// day counts as signed only when is_signed is 1, so 0 or any other value leaves it unsigned.
    /// </summary>
    void initSignList()
    {
        SignInfoList1.Clear();
        var signInfo = Config.get().UserBaseInfo.SignInfos;
        var json = new JSONParser(signInfo);

        for (int i = 1; i <= 5; i++)
        {
            var isSigned = json.GetInt($"{i}.is_signed");
            var signInfoData = new SignInInfo(json.GetInt($"{i}.score"), i, isSigned.ToString().Equals("1"));
            SignInfoList1.Add(signInfoData);
        }

        SignInfoList2.Clear();
        for (int i = 6; i <= 7; i++)
        {
            var isSigned = json.GetInt($"{i}.is_signed");
            var signInfoData = new SignInInfo(json.GetInt($"{i}.score"), i, isSigned.ToString().Equals("1"));
            SignInfoList2.Add(signInfoData);
        }
    }

    /// <summary>
    /// Adds three fixed plans in order: pay-as-you-go, monthly and yearly. The third argument
    /// becomes the pricing-page fragment, and the yearly plan uses "annual".
    /// </summary>
    void initUserPlanList()
    {
        RechargeOptionDatas.Clear();

        var payg = new RechargeOptionData();
        payg.setPlan("UserCenter_PlanPayg", "UserCenter_PlanDescPayg", "payg");
        RechargeOptionDatas.Add(payg);

        var monthly = new RechargeOptionData();
        monthly.setPlan("UserCenter_PlanMonthly", "UserCenter_PlanDescMonthly", "monthly");
        RechargeOptionDatas.Add(monthly);

        var yearly = new RechargeOptionData();
        yearly.setPlan("UserCenter_PlanYearly", "UserCenter_PlanDescYearly", "annual");
        RechargeOptionDatas.Add(yearly);
    }
    #endregion

    #region exit

    private void G_ExitLogin_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        B_ExitConfirmBox.Visibility = Visibility.Visible;
    }

    private void Btn_CancelExit_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        B_ExitConfirmBox.Visibility = Visibility.Hidden;
    }

    private void Btn_ConfirmExit_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The confirm box is hidden before logging out.
        B_ExitConfirmBox.Visibility = Visibility.Hidden;
        mainWindow.logout();
    }
    #endregion

    #region member

    public void updateUserInfo()
    {
        // Copies the stored data into the existing UserInfo instance rather than assigning a new
        // one, so the UserInfo setter does not fire here.
        UserInfo.SetData(Config.get().UserBaseInfo);
        updateConSignDays();
    }

    void updateConSignDays()
    {
        // The day count fills the localized format string, for example a count of 3 fills its
        // placeholder with 3.
        ConSignDays = string.Format(LanguageManager.GetString("UserCenter_ConsecutiveDays"), Config.get().UserBaseInfo.ConSignDays);
    }

    private void Btn_DoRecharge_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        openPricing("monthly");
    }

    private void TBL_DoRecharge_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        openPricing("monthly");
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Subscribing on Loaded and unsubscribing on Unloaded ties the static event handler to the
        // control's time in the visual tree.
        MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
    }

    private void MsgBroadcaster_MsgReceived(object? sender, MsgBroadcaster.MsgEventArgs e)
    {
        if (e.Data.Action.Equals(Extends.MsgBroadcastAction.UpdateUserInfo))
        {
            updateUserInfo();
        }
    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
    }

    private void G_ScoreItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Grid grid)
        {
            return;
        }
        // The clicked grid's DataContext is the plan item it displays, and its PlanHash picks the
        // pricing fragment.
        if (grid.DataContext is not RechargeOptionData scoreData)
        {
            return;
        }

        openPricing(scoreData.PlanHash);
    }

    private void G_SignItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var sg = sender as Grid;
        if (sg == null)
        {
            return;
        }
        var ds = sg.DataContext as SignInInfo;
        if (ds == null)
        {
            return;
        }

        // Kept so the day can be restored if the server rejects the sign-in.
        var wasSigned = ds.isSigned;
        var setOk = ds.setSigned(true,true);
        // The request is sent only when setSigned reports that it changed the day.
        if (setOk)
        {
            serverAPI.sign_score((ResponseData resp) =>
            {
                // Any response whose code is not 1 counts as an error.
                if (!resp.IsError((resp) => { return resp.GetInt("code") != 1; }))
                {
                    var score = resp.GetInt("msg.score");
                    MessageBoxUtils.Success(resp.GetString("msg.msg"), null);
                    // The returned score is passed as both arguments. The streak is then
                    // incremented locally rather than reloaded from the server.
                    Config.get().UserBaseInfo.setLevelScore(score, score);
                    Config.get().UserBaseInfo.ConSignDays++;
                    updateConSignDays();
                    Config.save();
                    // The broadcast reaches MsgBroadcaster_MsgReceived here and in any other
                    // listener, which refreshes UserInfo from the saved config.
                    MsgBroadcaster.UpdateUserInfoEvent();
                }
                else
                {
                    // Puts the day back to its state before the click.
                    ds.setSigned(wasSigned);
                    MessageBoxUtils.Error(resp.GetErrorInfo(), null);
                }
            });
        }
    }

    #endregion


    private void Run_UserAgree_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Opens a server-relative page in a 450 by 800 browser window, and the policy link does
        // the same.
        SysUtils.OpenBrowserWindow("/agree.html",450,800);
    }

    private void Run_UserPolicy_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        SysUtils.OpenBrowserWindow("/policy.html",450,800);
    }

    private string buildPricingUrl(string hash)
    {
        // Only zh-CN adds a path segment. For hash "monthly", zh-CN gives base +
        // "/zh/pricing#monthly" and other languages give base + "/pricing#monthly". A null or
        // empty hash adds no fragment.
        var langPath = LanguageManager.CurrentLanguage == "zh-CN" ? "/zh" : "";
        var url = ServerAPI.getServerBaseUrl() + langPath + "/pricing";
        if (!string.IsNullOrEmpty(hash))
        {
            url += "#" + hash;
        }
        return url;
    }

    private void openPricing(string hash)
    {
        ProcessUtils.OpenBrowser(buildPricingUrl(hash));
    }

    private void G_QuestionFeedback_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A new contact window is created on every click, with mainWindow passed to it.
        ContactWindow cw = new ContactWindow(mainWindow);
        cw.Show();
    }
}
