namespace SelriZa.UI.Services.Samsung;

public interface ISamsungExternalArgumentEscaper
{
    string Escape(string value);
}
