// CTCPIPSettingNotifier
internal class CTCPIPSettingNotifier
{
    /// <summary>
    /// Native setting object that receives search and remove results. Both methods pass the result
    /// and error codes through unchanged and do nothing while this pointer is null.
    /// </summary>
    private unsafe CTCPIPSetting* m_pOwner;
    
    public unsafe CTCPIPSettingNotifier(CTCPIPSetting* pOwner)
    {
        this.m_pOwner = pOwner;
    }


    public unsafe void DoResultSearch(int nResultCode, int nErrorCode)
    {
        CTCPIPSetting* pOwner = this.m_pOwner;
        if (pOwner != null)
        {
            NativeModule.CTCPIPSetting_OnResultSearch(pOwner, nResultCode, nErrorCode);
        }
    }    
    
    public unsafe void DoResultRemove(int nResultCode, int nErrorCode)
    {
        CTCPIPSetting* pOwner = this.m_pOwner;
        if (pOwner != null)
        {
            NativeModule.CTCPIPSetting_OnResultRemove(pOwner, nResultCode, nErrorCode);
        }
    }
}
