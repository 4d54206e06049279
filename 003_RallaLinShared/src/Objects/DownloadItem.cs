/*
 * Parses a pipe-separated download description into public fields: what to fetch, where to save it
 * and what to do afterwards. When the first segment equals PortalKey, segment 2 is decrypted
 * together with segment 1 by KitCrypto, after a salt is set from the current date, and the plain
 * text is split on pipes again. Any other first segment is read as a legacy item, by position.
 * Hex-encoded credentials are read only when exactly 16 segments are present.
 */
using System.Runtime.CompilerServices;
using RallaLin.Shared.Extensions;
using RallaLin.Shared.ToolKits;

namespace RallaLin.Shared.Objects;

public class DownloadItem
{
    #region Constructor
    public DownloadItem() { }

    public DownloadItem(string dlItem)
    {
        var dlItemParts = dlItem.Split('|');
        if (dlItemParts.Length <= 0) return;
        switch (dlItemParts[0])
        {
            case PortalKey:
                IsPortalDownload = true;
                PopulateItemPortal(dlItemParts);
                // Returning here keeps portal items out of the legacy parser.
                return;
            default:
                PopulateItemLegacy(dlItemParts);
                break;
        }
    }

    private void PopulateItemPortal(string[] dlItemParts)
    {
        KitCrypto.SetSalt(DateTime.Now.ToString("yyyyMMddMMMddd"));
        var dItem = KitCrypto.DecryptStringAES(dlItemParts[2], dlItemParts[1]).Split('|');
        IsLegacy = false;
        DisplayName = dItem[0];
        Extension = dItem[1].ToUpper();
        // long.Parse and int.Parse throw on non-numeric text, so a malformed decrypted item aborts
        // construction.
        FileSize = long.Parse(dItem[2]);
        DownloadUrl = dItem[3];
        Ek = dItem[4];
        PasskeySubmitted = dItem[5].ConvertHexToString();
        CustIdSubmitted = int.Parse(dItem[6]);
        TokenSubmitted = dItem[7].ConvertHexToString();
        // Index 14 is read, so the decrypted text needs at least 15 segments, or indexing throws.
        AppPassSubmitted = dItem[14].ConvertHexToString();
        PathToDownloadTo = dItem[8];
        ExtractFolder = dItem[9];
        FileToExecute = dItem[10];
        Arguments = dItem[11];
        // In the portal format a flag value of "0" switches these on, while the legacy format uses
        // "1".
        ExecuteAfterDownload = dItem[12] == "0";
        DeleteAfterExecute = dItem[13] == "0";
        AutoCloseDownload = true;
        // For a "PDF" item with flags 12 and 13 both "1", both flags end up false, so
        // OpenDownloadFolder is true and FileName is the sanitised name plus ".PDF". Extensions
        // outside these cases leave FileName unset.
        switch (Extension.ToUpper())
        {
            case "PDF" or "EXE" or "ZIP" or "MSI" or "COM" or "BAT":
                FileName = DisplayName.GetSafeFilename("_") + $".{Extension}";
                OpenDownloadFolder = ExecuteAfterDownload == false && DeleteAfterExecute == false;
                break;
            case "URL":
                // URL items never execute, delete or open a folder, and get no FileName.
                DeleteAfterExecute = false;
                ExecuteAfterDownload = false;
                OpenDownloadFolder = false;
                break;
        }
    }

    private void PopulateItemLegacy(string[] dlItemParts)
    {
        // Every later field is set only when its segment exists, so a single-segment input yields
        // only a DisplayName.
        DisplayName = dlItemParts[0];
        if (dlItemParts.Length > 1) PathToDownloadTo = dlItemParts[1];
        if (dlItemParts.Length > 2) FileName = dlItemParts[2];
        if (dlItemParts.Length > 3) DownloadUrl = dlItemParts[3];
        if (dlItemParts.Length > 4) FileSize = long.Parse(dlItemParts[4]);
        if (dlItemParts.Length > 5) AutoCloseDownload = dlItemParts[5] == "1";
        if (dlItemParts.Length > 6) DeleteAfterExecute = dlItemParts[6] == "1";
        if (dlItemParts.Length > 7) ExecuteAfterDownload = dlItemParts[7] == "1";
        if (dlItemParts.Length > 8) OpenDownloadFolder = dlItemParts[8] == "1";

        // Segments 9 and 13 are skipped; unlike the portal path, Ek is hex-decoded here.
        if (dlItemParts.Length == 16)
        {
            PasskeySubmitted = dlItemParts[10].ConvertHexToString();
            CustIdSubmitted = int.Parse(dlItemParts[11]);
            TokenSubmitted = dlItemParts[12].ConvertHexToString();
            Ek = dlItemParts[14].ConvertHexToString();
            AppPassSubmitted = dlItemParts[15].ConvertHexToString();
        }
    }
    #endregion


    #region Console Defs

    public string DownloadUrl;
    public string FileName;
    public string DisplayName;
    public string Ek;
    public string PathToDownloadTo;
    public long FileSize;
    public bool ExecuteAfterDownload ;
    public bool DeleteAfterExecute;
    public bool AutoCloseDownload;
    public bool OpenDownloadFolder;
    /// <summary>
    /// Starts true; only the portal parser clears it.
    /// </summary>
    public bool IsLegacy = true;
    public string PasskeyRequired;
    public string Extension;
    public bool IsPortalDownload;
    public string ExtractFolder;
    public string FileToExecute;
    public string Arguments;
    public int CustIdSubmitted;
    public string PasskeySubmitted;
    public string TokenSubmitted;
    public string AppPassSubmitted;

    internal const string PortalKey = "SUPPORTTOOLPORTAL";
    #endregion
}
