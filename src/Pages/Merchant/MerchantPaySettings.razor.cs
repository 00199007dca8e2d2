using GarlaTix.Client.Services;
using QuadeRio.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Radzen;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
namespace GarlaTix.Client.Pages.Merchant
{
    public partial class MerchantPaySettings: Microsoft.AspNetCore.Components.ComponentBase
    {
    }
}
