/*
 * Finds a Word or WPS automation object that is already running, given its ProgID, and returns it
 * as a plain object or null. GetActiveComObject first resolves the ProgID to a CLSID and asks OLE
 * for the registered active object; if that yields nothing, it walks the Running Object Table and
 * returns the first entry whose display name contains the ProgID or the braced CLSID. The COM
 * interfaces and the ole32/oleaut32 imports are declared privately for this search. No exception
 * leaves the method; when neither route finds an object it returns null.
 */
using System;
using System.Runtime.InteropServices;

namespace AcademicPaperAssistant.Helpers
{
    /// <summary>
    /// 多路径 COM 实例定位助手。
    ///
    /// 先按 ProgID 对应的 CLSID 调用 GetActiveObject，拿不到时再枚举
    /// RunningObjectTable（ROT），按显示名匹配 ProgID 或 CLSID 来定位
    /// 正在运行的 Word/WPS 实例。
    /// </summary>
    public static class WpsComHelper
    {
        #region 原生接口（COM 元数据）

        /// <summary>
        /// Sequential layout keeps the fields in the order of the native structure, because the
        /// interop calls pass it by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BIND_OPTS { public int cbStruct; public int grfFlags; public int grfMode; public int dwTickCountDeadline; }

        [StructLayout(LayoutKind.Sequential)]
        struct FILETIME { public uint dwLowDateTime; public uint dwHighDateTime; }

        /// <summary>
        /// With InterfaceIsIUnknown, each method maps to a vtable slot by its declaration position,
        /// so the methods of these interfaces must stay in exactly this order, including the ones
        /// the helper never calls.
        /// </summary>
        [ComImport, Guid("00000010-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IRunningObjectTable
        {
            int Register(int grfFlags, [MarshalAs(UnmanagedType.IUnknown)] object punkObject, IMoniker pmkObjectName, out int pdwRegister);
            int Revoke(int dwRegister);
            int IsRunning(IMoniker pmkObjectName);
            int GetObject(IMoniker pmkObjectName, [MarshalAs(UnmanagedType.IUnknown)] out object ppunkObject);
            int NoteChangeTime(int dwRegister, ref FILETIME pfiletime);
            int GetTimeOfLastChange(IMoniker pmkObjectName, out FILETIME pfiletime);
            int EnumRunning(out IEnumMoniker ppenumMoniker);
        }

        [ComImport, Guid("0000000f-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IMoniker
        {
            int GetClassID(out Guid pClassID);
            int IsDirty();
            int Load(object pStm);
            int Save(object pStm, bool fClearDirty);
            int GetSizeMax(out long pcbSize);
            int BindToObject(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riidResult, [MarshalAs(UnmanagedType.IUnknown)] out object ppvResult);
            int BindToStorage(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObj);
            int Reduce(IBindCtx pbc, int dwReduceHowFar, ref IMoniker ppmkToLeft, out IMoniker ppmkReduced);
            int ComposeWith(IMoniker pmkRight, bool fOnlyIfNotGeneric, out IMoniker ppmkComposite);
            int Enum(bool fForward, out IEnumMoniker ppenumMoniker);
            int IsEqual(IMoniker pmkOtherMoniker);
            int Hash(out int pdwHash);
            int IsRunning(IBindCtx pbc, IMoniker pmkToLeft, IMoniker pmkNewlyRunning);
            int GetTimeOfLastChange(IBindCtx pbc, IMoniker pmkToLeft, out FILETIME pFileTime);
            int Inverse(out IMoniker ppmk);
            int CommonPrefixWith(IMoniker pmkOther, out IMoniker ppmkPrefix);
            int RelativePathTo(IMoniker pmkOther, out IMoniker ppmkRelPath);
            int GetDisplayName(IBindCtx pbc, IMoniker pmkToLeft, [MarshalAs(UnmanagedType.LPWStr)] out string ppszDisplayName);
            int ParseDisplayName(IBindCtx pbc, IMoniker pmkToLeft, [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName, out int pchEaten, out IMoniker ppmkOut);
            int IsSystemMoniker(out int pdwMksys);
        }

        [ComImport, Guid("00000102-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IEnumMoniker
        {
            int Next(int celt, [Out] IMoniker[] rgelt, out int pceltFetched);
            int Skip(int celt);
            int Reset();
            int Clone(out IEnumMoniker ppenum);
        }

        [ComImport, Guid("0000000e-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IBindCtx
        {
            int RegisterObjectBound([MarshalAs(UnmanagedType.IUnknown)] object punk);
            int RevokeObjectBound([MarshalAs(UnmanagedType.IUnknown)] object punk);
            int ReleaseBoundObjects();
            int SetBindOptions(ref BIND_OPTS pbindopts);
            int GetBindOptions(ref BIND_OPTS pbindopts);
            int GetRunningObjectTable(out IRunningObjectTable pprot);
            int RegisterObjectParam([MarshalAs(UnmanagedType.LPWStr)] string pszKey, [MarshalAs(UnmanagedType.IUnknown)] object punk);
            int GetObjectParam([MarshalAs(UnmanagedType.LPWStr)] string pszKey, [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);
            int EnumObjectParam(out object ppenum);
            int RevokeObjectParam([MarshalAs(UnmanagedType.LPWStr)] string pszKey);
        }
        #endregion

        /// <summary>
        /// These P/Invoke entry points return HRESULT codes, and the calling code treats 0 as
        /// success.
        /// </summary>
        [DllImport("ole32.dll")]
        static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable pprot);

        [DllImport("ole32.dll")]
        static extern int CreateBindCtx(int reserved, out IBindCtx ppbc);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        static extern int CLSIDFromProgID(string lpszProgID, out Guid lpclsid);

        [DllImport("oleaut32.dll")]
        static extern int GetActiveObject(ref Guid rclsid, IntPtr pvReserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

        /// <summary>
        /// 获取当前仍活跃的 Word/WPS COM 实例。
        ///
        /// 策略（按顺序）：
        ///   1) 先用 CLSIDFromProgID 取得 CLSID，再调 GetActiveObject(clsid)。
        ///   2) 若没拿到，退化到 RunningObjectTable 遍历 + 名字匹配。
        ///   3) 两步都没拿到则返回 null。
        /// </summary>
        public static object GetActiveComObject(string progId)
        {
            // 步骤 1：按已知 CLSID 直接拿
            try
            {
                // A ProgID that is not registered makes CLSIDFromProgID fail, and GetActiveObject
                // finds nothing when no instance has registered itself as active; both cases fall
                // through to the table search.
                if (CLSIDFromProgID(progId, out Guid clsid) == 0)
                {
                    if (GetActiveObject(ref clsid, IntPtr.Zero, out object obj) == 0 && obj != null)
                        return obj;
                }
            }
            catch { }

            try
            {
                // 取 ProgID 对应的 CLSID，用于在 RunningObjectTable 里识别实例。
                Guid wantedClsid;
                // With throwOnError false, an unregistered ProgID gives a null Type and therefore
                // Guid.Empty, which turns off the CLSID match below and leaves only the name
                // match.
                try { wantedClsid = Type.GetTypeFromProgID(progId, false)?.GUID ?? Guid.Empty; }
                catch { wantedClsid = Guid.Empty; }

                // If the table or its enumerator can't be obtained, the search ends at once with
                // null.
                if (GetRunningObjectTable(0, out IRunningObjectTable rot) != 0) return null;
                if (rot.EnumRunning(out IEnumMoniker monikerEnum) != 0) return null;

                // The bind context is needed only as the argument that GetDisplayName requires;
                // its return code is not checked.
                CreateBindCtx(0, out IBindCtx bindCtx);

                // One array slot is reused for every moniker fetched.
                var monikers = new IMoniker[1];
                // The loop ends when Next returns non-zero or fetches no moniker, that is, after
                // the last table entry.
                while (monikerEnum.Next(1, monikers, out int fetched) == 0 && fetched > 0)
                {
                    try
                    {
                        monikers[0].GetDisplayName(bindCtx, null, out string displayName);
                        // 优先按 progId 字符串匹配
                        bool matchByName = displayName != null && displayName.Contains(progId, StringComparison.OrdinalIgnoreCase);
                        // 兜底：按 ProgID 对应的 CLSID 做匹配
                        bool matchByClsid = wantedClsid != Guid.Empty
                            && displayName != null
                            && displayName.Contains(wantedClsid.ToString("B"), StringComparison.OrdinalIgnoreCase);

                        // The first matching entry is returned, so with several running instances
                        // the result depends on the order in which the table enumerates them.
                        if (matchByName || matchByClsid)
                        {
                            // The return code of GetObject is not read; only a non-null obj
                            // counts, and a null one lets the loop go on to later entries.
                            rot.GetObject(monikers[0], out object obj);
                            if (obj != null) return obj;
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Reached when neither route found an object, or when the table search threw.
            return null;
        }
    }
}
