/*
 * Reads the register context of a process's first thread through kernel32 and tests bits of its
 * EFlags. Also starts delegates on new threads that log any exception through CrashLogger. The
 * CONTEXT and FLOATING_SAVE_AREA structs follow the 32-bit x86 layout, which is why IsSuspended
 * returns false whenever IntPtr.Size is not 4. The debug-event structs mirror the Windows
 * debugging API shapes, and DEBUG_EVENT_INFO overlays every event kind at offset zero.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// 线程工具类，专用于检测进程中线程的暂停/挂起状态
    /// 核心能力：通过 Win API 访问线程上下文，判断线程是否被调试器/系统挂起
    /// 用途：排查进程无响应、线程卡死等问题，是底层性能/故障排查工具
    /// </summary>
    public class ThreadUtils
    {
        #region P/Invoke 声明

        // Win API：打开线程句柄（降权权限：THREAD_GET_CONTEXT）
        // 权限最小化：仅申请获取线程上下文的权限，符合最小权限原则，避免因权限不足打开句柄失败
        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenThread(ThreadAccess dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, uint dwThreadId);

        // Win API：获取线程上下文
        // 技术细节：ContextFlags 设为固定的 CONTEXT_FULL
        [DllImport("kernel32.dll")]
        private static extern bool GetThreadContext(IntPtr hThread, ref CONTEXT lpContext);

        // Win API：关闭句柄（避免资源泄漏）
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);
        #endregion

        #region 公有方法

        // 导入调试API
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WaitForDebugEvent(
        [In, Out] ref DEBUG_EVENT lpDebugEvent,
        uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ContinueDebugEvent(
            uint dwProcessId,
            uint dwThreadId,
            uint dwContinueStatus);

        // 线程挂起状态判断：公共接口，供外部调用
        public static bool IsSuspended(Process process)
        {
            // Starts at zero so the finally block closes only a handle that was actually opened.
            IntPtr threadHandle = IntPtr.Zero;
            try
            {
                // 1. 打开线程句柄（使用最小权限）
                threadHandle = OpenThread(ThreadAccess.THREAD_GET_CONTEXT, false, (uint)process.Threads[0].Id);
                // Only the first entry of process.Threads is inspected. A zero handle, for example
                // after access is denied or the thread has exited, is reported as not suspended.
                if (threadHandle == IntPtr.Zero)
                    return false;

                // 2. 获取线程上下文
                CONTEXT context = new CONTEXT();
                // ContextFlags tells GetThreadContext which register groups to fill; it must be
                // set before the call.
                context.ContextFlags = CONTEXT_FULL;
                // In a 64-bit process the check short-circuits before GetThreadContext is called,
                // because the 32-bit struct would not match, and the result is false. On success,
                // EFlags 0x0246 gives false, since bit 0x0100 is clear and 0x0246 & 0x0102 =
                // 0x0002, while 0x0346 gives true.
                if (IntPtr.Size != 4 || !GetThreadContext(threadHandle, ref context))
                    return false;

                // 3. 解析标志位
                return (context.EFlags & STATUS_SINGLE_STEP) != 0 ||
                       (context.EFlags & STATUS_TIMEOUT) == STATUS_TIMEOUT;
            }
            finally
            {
                // 4. 释放句柄
                if (threadHandle != IntPtr.Zero)
                    CloseHandle(threadHandle);
            }
        }

        // 启动带监控的线程：用于运行可能发生异常的方法
        public static void StartGuarded(Action body,string tag = null)
        {
            // new Thread creates a foreground thread, so the process stays alive until body
            // returns. Exceptions never reach the caller and are logged with the tag after
            // "StartGuarded:"; a null tag leaves just "StartGuarded:".
            new Thread(() =>
            {
                try
                {
                    body();
                }
                catch (Exception ex)
                {
                    CrashLogger.Log("StartGuarded:" + tag, ex);
                }
            }).Start();
        }
        #endregion

        #region Windows API 权限与常量定义
        // 线程访问权限枚举（C# 枚举可以提升代码可读性）
        private enum ThreadAccess : uint
        {
            /// <summary>
            /// Only THREAD_GET_CONTEXT is passed to OpenThread in this class.
            /// </summary>
            THREAD_GET_CONTEXT = 0x0008,      // 获取线程上下文（本工具核心权限）
            THREAD_SUSPEND_RESUME = 0x0002,   // 暂停/恢复线程
            THREAD_ALL_ACCESS = 0x001F03FF    // 全权限（不推荐，风险过大）
        }

        // 0x010000 是所有上下文标志的基础
        private const uint CONTEXT_INTEGER = 0x00010002; // 通用寄存器
        private const uint CONTEXT_CONTROL = 0x00010001; // 控制寄存器
        private const uint CONTEXT_FLOATING_POINT = 0x00010004; // 浮点寄存器
        private const uint CONTEXT_DEBUG_REGISTERS = 0x00010005; // 调试寄存器
        /// <summary>
        /// All four constants share the 0x00010000 base bit, so the OR comes to 0x00010007.
        /// </summary>
        private const uint CONTEXT_FULL = CONTEXT_CONTROL | CONTEXT_INTEGER | CONTEXT_FLOATING_POINT | CONTEXT_DEBUG_REGISTERS;

        // 检查的 EFlags 标志位
        private const uint STATUS_SINGLE_STEP = 0x0100; // 单步标志
        /// <summary>
        /// Used as a two-bit mask, 0x0100 and 0x0002, and IsSuspended requires both bits to be set
        /// for this test to match.
        /// </summary>
        private const uint STATUS_TIMEOUT = 0x0102;

        #endregion

        #region 结构体定义（布局与Windows一致，任何修改会导致上下文解析失败）
        // 线程上下文结构体：存储线程的CPU寄存器状态
        // 布局与操作系统绑定，顺序/字段均不可更改
        [StructLayout(LayoutKind.Sequential)]
        private struct CONTEXT
        {
            public uint ContextFlags; // 上下文内容标志（决定包含哪些寄存器）
            public uint Dr0; // 调试寄存器0（断点地址）
            public uint Dr1; // 调试寄存器1
            public uint Dr2; // 调试寄存器2
            public uint Dr3; // 调试寄存器3
            public uint Dr6; // 调试状态寄存器
            public uint Dr7; // 调试控制寄存器
            public FLOATING_SAVE_AREA FloatSave; // 浮点寄存器备份
            public uint SegGs; // 段寄存器-GS
            public uint SegFs; // 段寄存器-FS
            public uint SegEs; // 段寄存器-ES
            public uint SegDs; // 段寄存器-DS
            public uint Edi; // 通用寄存器EDI
            public uint Esi; // 通用寄存器ESI
            public uint Ebx; // 通用寄存器EBX
            public uint Edx; // 通用寄存器EDX
            public uint Ecx; // 通用寄存器ECX
            public uint Eax; // 通用寄存器EAX
            public uint Ebp; // 基址指针寄存器EBP
            public uint Eip; // 指令指针寄存器EIP
            public uint SegCs; // 段寄存器-CS
            public uint EFlags; // CPU标志寄存器
            public uint Esp; // 栈指针寄存器ESP
            public uint SegSs; // 段寄存器-SS

            /// <summary>
            /// A fixed 512-byte inline block, so the marshalled struct keeps the full size that the
            /// native call fills.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
            public byte[] ExtendedRegisters; // 扩展寄存器区域

        }

        /// <summary>
        /// Every member sits at offset 0, so the union is as large as its largest member, and only
        /// the member that matches dwDebugEventCode holds meaningful data.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)//显式布局，相当于 C/C++ 中的union
        ]
        private struct DEBUG_EVENT_INFO
        {
            [FieldOffset(0)]
            public EXCEPTION_DEBUG_INFO Exception;

            [FieldOffset(0)]
            public CREATE_THREAD_DEBUG_INFO CreateThread;

            [FieldOffset(0)]
            public CREATE_PROCESS_DEBUG_INFO CreateProcessInfo;

            [FieldOffset(0)]
            public EXIT_THREAD_DEBUG_INFO ExitThread;

            [FieldOffset(0)]
            public EXIT_PROCESS_DEBUG_INFO ExitProcessInfo;

            [FieldOffset(0)]
            public LOAD_DLL_DEBUG_INFO LoadDll;

            [FieldOffset(0)]
            public UNLOAD_DLL_DEBUG_INFO UnloadDll;

            [FieldOffset(0)]
            public OUTPUT_DEBUG_STRING_INFO DebugString;

            [FieldOffset(0)]
            public RIP_INFO RipInfo;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct DEBUG_EVENT
        {
            public uint dwDebugEventCode;
            public uint dwProcessId;
            public uint dwThreadId;
            /// <summary>
            /// The event-specific payload follows the three header fields and is read through the
            /// member that matches dwDebugEventCode.
            /// </summary>
            public DEBUG_EVENT_INFO u;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct EXCEPTION_DEBUG_INFO
        {
            public EXCEPTION_RECORD ExceptionRecord;
            /// <summary>
            /// Nonzero when the debugger receives the exception before the process has had a chance
            /// to handle it.
            /// </summary>
            public uint dwFirstChance;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct CREATE_PROCESS_DEBUG_INFO
        {
            public IntPtr hFile;
            public IntPtr hProcess;
            public IntPtr hThread;
            public IntPtr lpBaseOfImage;
            public uint dwDebugInfoFileOffset;
            public uint nDebugInfoSize;
            public IntPtr lpThreadLocalBase;
            public IntPtr lpStartAddress;
            public IntPtr lpImageName;
            public ushort fUnicode;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct CREATE_THREAD_DEBUG_INFO
        {
            public IntPtr hThread;
            public IntPtr lpThreadLocalBase;
            public IntPtr lpStartAddress;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct EXIT_THREAD_DEBUG_INFO
        {
            public uint dwExitCode;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct EXIT_PROCESS_DEBUG_INFO
        {
            public uint dwExitCode;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct LOAD_DLL_DEBUG_INFO
        {
            public IntPtr hFile;
            public IntPtr lpBaseOfDll;
            public uint dwDebugInfoFileOffset;
            public uint nDebugInfoSize;
            public IntPtr lpImageName;
            public ushort fUnicode;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct UNLOAD_DLL_DEBUG_INFO
        {
            public IntPtr lpBaseOfDll;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct OUTPUT_DEBUG_STRING_INFO
        {
            public IntPtr lpDebugStringData;
            public ushort fUnicode;
            public ushort nDebugStringLength;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct RIP_INFO
        {
            public uint dwError;
            public uint dwType;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct FLOATING_SAVE_AREA
        {
            public uint ControlWord; // 控制字（浮点单元配置）
            public uint StatusWord; // 状态字（浮点异常标志）
            public uint TagWord; // 标签字
            public uint ErrorOffset; // 错误指令偏移量
            public uint ErrorSelector; // 错误指令段选择子
            public uint DataOffset; // 错误数据偏移量
            public uint DataSelector; // 错误数据段选择子

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)]
            public byte[] RegisterArea; // 8个浮点寄存器备份（每个10字节）
            public uint Cr0NpxState; // 浮点运算状态
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct EXCEPTION_RECORD
        {
            public uint ExceptionCode;
            public uint ExceptionFlags;
            /// <summary>
            /// Points to a chained nested exception record, or is zero when there is none.
            /// </summary>
            public IntPtr ExceptionRecord;
            public IntPtr ExceptionAddress;
            public uint NumberParameters;

            /// <summary>
            /// Always marshalled as 15 inline entries; NumberParameters says how many of them hold
            /// data.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)]
            public UInt32[] ExceptionInformation;
        }
        #endregion
    }

}
