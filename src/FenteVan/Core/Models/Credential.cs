namespace FenteVan.Core.Models;

/// <summary>A stored account for reaching a UNC share. The password is kept DPAPI-encrypted.</summary>
public class Credential
{
    public int       Id                { get; set; }
    public string    Name              { get; set; } = "";
    public string    Username          { get; set; } = "";
    public string?   Domain            { get; set; }
    public byte[]    EncryptedPassword { get; set; } = Array.Empty<byte>();
    public DateTime  CreatedAt         { get; set; }
    public DateTime  UpdatedAt         { get; set; }

    /// <summary>domain\user when a domain is set, otherwise the user name alone.</summary>
    public string FullUsername =>
        string.IsNullOrWhiteSpace(Domain) ? Username : $@"{Domain}\{Username}";
}
