namespace SelriZa.UI.Models.Knowledge;

public class UfsEmmcConfigResponse
{

}
