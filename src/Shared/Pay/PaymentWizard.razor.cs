/*
 * A two-step payment wizard: the user first picks a merchant, then enters payment details, and
 * after success can start over. OnInitializedAsync and ResetForm both call SetupNewForm, which
 * rebuilds the shared payInfo model and resets currentStep and the flags. BuildRenderTree reads
 * that state on every render, showing a spinner while loading is true and otherwise choosing
 * between the merchant panel at step 0 and PaymentForm at step 1. The child components call
 * OnMerchantSet, OnMerchantReset and OnPaymentSuccess to move the wizard forward. Every handler
 * sends exceptions to the cascaded Error component.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using QuadeRio.Shared;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen;
using Radzen.Blazor;

namespace GarlaTix.Client.Shared.Pay
{
    public class PaymentWizard : ComponentBase
    {
        /// <summary>
        /// Cascaded error handler. Each catch block in this class passes the exception to
        /// HandleUnknownError(e, true).
        /// </summary>
        [CascadingParameter] public Error error { get; set; }
        /// <summary>
        /// The model shared by both steps. SetupNewForm replaces it with a new instance, and its
        /// fields are passed to MerchantSearchForm and PaymentForm as parameters.
        /// </summary>
        private QuadeRio.Shared.PaymentFormInfo payInfo;

        /// <summary>
        /// Sets the Visible flag of the step-button container. SetupNewForm sets it to true.
        /// </summary>
        bool allowMerchantChange { get; set; }

        /// <summary>
        /// 0 shows the merchant panel and 1 renders PaymentForm. Both step buttons are disabled
        /// once the value reaches 2 or more.
        /// </summary>
        int currentStep { get; set; }

        TransactionPubInfo CompletedTrans  { get; set; }

        /// <summary>
        /// Starts as true so BuildRenderTree shows the spinner and does not read payInfo before
        /// SetupNewForm has assigned it.
        /// </summary>
        bool loading = true;

        /// <summary>
        /// Filled by the reference capture in BuildRenderTree after MerchantSearchForm renders, so
        /// it is null until then.
        /// </summary>
        MerchantSearchForm merchantSearchForm;

        /// <summary>
        /// When true, the step buttons are replaced by the "Start a new Payment" button.
        /// </summary>
        bool PaymentComplete = false;

        /// <summary>
        /// The sequence numbers are fixed for each position in the builder code so Blazor's diff
        /// can match frames between renders. Each new element needs its own unique number, and
        /// every Open call needs a matching Close.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "card");
            builder.AddMarkupContent(3, "<div class=\"card-header text-white FaztBG\">\r\n            Make a Payment\r\n        </div>");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "card-body FaztLightBG");

            if (!loading)
            {
                builder.OpenElement(6, "form");
                builder.AddAttribute(7, "method", "post");

                if (!PaymentComplete)
                {
                    // The step buttons are rendered only before payment succeeds, and
                    // allowMerchantChange hides them.
                    builder.OpenComponent<RadzenContentContainer>(8);
                    builder.AddAttribute(9, "Visible", allowMerchantChange);
                    builder.AddAttribute(10, "ChildContent", (RenderFragment)(stepsBuilder =>
                    {
                        stepsBuilder.OpenElement(11, "div");
                        stepsBuilder.AddAttribute(12, "class", "row");
                        stepsBuilder.AddMarkupContent(13, "<div class=\"col-md-3\"></div>");

                        stepsBuilder.OpenElement(14, "div");
                        stepsBuilder.AddAttribute(15, "class", "col-md-3");
                        stepsBuilder.OpenComponent<RadzenButton>(16);
                        stepsBuilder.AddAttribute(17, "ButtonStyle", ButtonStyle.Light);
                        // Going back to step 0 takes PaymentForm out of the tree, so its component
                        // instance is disposed and a new one is created when step 1 returns.
                        stepsBuilder.AddAttribute(18, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => ChangeStep(0)));
                        stepsBuilder.AddAttribute(19, "Disabled", currentStep >= 2);
                        stepsBuilder.AddAttribute(20, "Style", "width:100%; background-color:transparent;");
                        stepsBuilder.AddAttribute(21, "ChildContent", (RenderFragment)(buttonBuilder =>
                        {
                            buttonBuilder.OpenComponent<RadzenIcon>(22);
                            buttonBuilder.AddAttribute(23, "Icon", "looks_one");
                            buttonBuilder.AddAttribute(24, "style", "font-size:1.5rem");
                            buttonBuilder.CloseComponent();
                            buttonBuilder.AddMarkupContent(25, "\r\n                                    Select Merchant\r\n                                ");
                        }));
                        stepsBuilder.CloseComponent();
                        stepsBuilder.CloseElement();

                        stepsBuilder.OpenElement(26, "div");
                        stepsBuilder.AddAttribute(27, "class", "col-md-3");
                        stepsBuilder.OpenComponent<RadzenButton>(28);
                        stepsBuilder.AddAttribute(29, "ButtonStyle", ButtonStyle.Light);
                        stepsBuilder.AddAttribute(30, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, args => ChangeStep(1)));
                        // Payment Info stays disabled until a merchant has been chosen. For
                        // example, after OnMerchantReset sets MerchantKnown to false, the user
                        // cannot jump straight to step 1.
                        stepsBuilder.AddAttribute(31, "Disabled", !payInfo.MerchantKnown || currentStep >= 2);
                        stepsBuilder.AddAttribute(32, "Style", "width:100%; background-color:transparent;");
                        stepsBuilder.AddAttribute(33, "ChildContent", (RenderFragment)(buttonBuilder =>
                        {
                            buttonBuilder.OpenComponent<RadzenIcon>(34);
                            buttonBuilder.AddAttribute(35, "Icon", "looks_two");
                            buttonBuilder.AddAttribute(36, "style", "font-size:1.5rem");
                            buttonBuilder.CloseComponent();
                            buttonBuilder.AddMarkupContent(37, "\r\n                                    Payment Info\r\n                                ");
                        }));
                        stepsBuilder.CloseComponent();
                        stepsBuilder.CloseElement();

                        stepsBuilder.AddMarkupContent(38, "<div class=\"col-md-3\"></div>");
                        stepsBuilder.CloseElement();
                    }));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenElement(39, "div");
                    builder.AddAttribute(40, "class", "row col-md-12");
                    builder.OpenComponent<RadzenButton>(41);
                    builder.AddAttribute(42, "Text", "Start a new Payment");
                    // ResetForm rebuilds the model and returns the wizard to step 0.
                    builder.AddAttribute(43, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ResetForm));
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.OpenComponent<RadzenPanel>(44);
                builder.AddAttribute(45, "Visible", currentStep == 0);
                builder.AddAttribute(46, "ChildContent", (RenderFragment)(panelBuilder =>
                {
                    panelBuilder.OpenComponent<RadzenFieldset>(47);
                    panelBuilder.AddAttribute(48, "AllowCollapse", false);
                    panelBuilder.AddAttribute(49, "style", "box-shadow:0 6px 14px 0 rgb(0 0 0 / 6%);");
                    panelBuilder.AddAttribute(50, "HeaderTemplate", (RenderFragment)(headerBuilder =>
                    {
                        headerBuilder.OpenElement(51, "span");
                        headerBuilder.OpenComponent<RadzenIcon>(52);
                        headerBuilder.AddAttribute(53, "Icon", "account_box");
                        headerBuilder.CloseComponent();
                        headerBuilder.AddMarkupContent(54, "<b style=\"font-size:20px\">Merchant</b>");
                        headerBuilder.CloseElement();
                    }));
                    panelBuilder.AddAttribute(55, "ChildContent", (RenderFragment)(fieldsetBuilder =>
                    {
                        fieldsetBuilder.OpenComponent<MerchantSearchForm>(56);
                        // These values are read again on each render, so after SetupNewForm the
                        // child receives the newly created objects.
                        fieldsetBuilder.AddAttribute(57, "searchInfo", payInfo.merchantSearchInfo);
                        fieldsetBuilder.AddAttribute(58, "merchantInfo", payInfo.merchantInfo);
                        fieldsetBuilder.AddAttribute(59, "merchantKnown", payInfo.MerchantKnown);
                        // Selecting a merchant calls OnMerchantSet, which moves the wizard to step
                        // 1.
                        fieldsetBuilder.AddAttribute(60, "OnMerchantSet", EventCallback.Factory.Create<MerchantPubInfo>(this, OnMerchantSet));
                        fieldsetBuilder.AddAttribute(61, "OnMerchantReset", EventCallback.Factory.Create<MerchantPubInfo>(this, OnMerchantReset));
                        fieldsetBuilder.AddComponentReferenceCapture(62, value => merchantSearchForm = (MerchantSearchForm)value);
                        fieldsetBuilder.CloseComponent();
                    }));
                    panelBuilder.CloseComponent();
                }));
                builder.CloseComponent();

                // Unlike the merchant panel, which is toggled through Visible, PaymentForm is
                // added to or removed from the tree depending on the step.
                if (currentStep == 1)
                {
                    builder.OpenComponent<PaymentForm>(63);
                    builder.AddAttribute(64, "payInfo", payInfo);
                    // A callback with no argument. A successful payment only sets PaymentComplete
                    // and leaves currentStep at 1.
                    builder.AddAttribute(65, "OnPaymentSuccess", EventCallback.Factory.Create(this, OnPaymentSuccess));
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "style", "text-align:center;");
                builder.OpenComponent<LoadingSpinnerLarge>(68);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(69, "<div style=\"text-align:center;\">\r\n                    <p>Loading...</p>\r\n                </div>");
            }

            // These three calls close card-body, card and the outer div, in the reverse of the
            // order they were opened.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// If SetupNewForm catches an exception itself, it reports it there and returns normally.
        /// loading then still becomes false, even though payInfo may be only partly built.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                loading = true;
                await SetupNewForm();

                loading = false;
            }
            catch (Exception e)
            {
                await error.HandleUnknownError(e, true);
            }
        }

        [Inject]
        private IHttpClientFactory ClientFactory { get; set; }

        [Inject] private NotificationService NotificationService { get; set; }

        /// <summary>
        /// Resets the wizard to step 0 with no merchant and creates fresh sub-objects, so reads
        /// such as payInfo.merchantSearchInfo in BuildRenderTree find an object and not null.
        /// </summary>
        private async Task SetupNewForm()
        {
            try
            {
                allowMerchantChange = true;
                PaymentComplete = false;

                currentStep = 0;

                payInfo = new PaymentFormInfo();

                payInfo.MerchantKnown = false;

                payInfo.merchantSearchInfo = new QuadeRio.Shared.MerchantSearchInfo();
                // Phone country code preset to +1 for the merchant search.
                payInfo.merchantSearchInfo.strPhoneCountryCode = "+1";

                payInfo.orderInfo = new OrderInfo();

                payInfo.billingInfo = new BillingInfo();

                payInfo.cardInfo = new CardInfo();

                payInfo.achInfo = new ACHInfo();


                //Data prep
                payInfo.billingInfo.billToPhoneCountryCode = "+1";
                payInfo.billingInfo.billToCountry = "US";
                payInfo.billingInfo.AVSType = "Full";
            }
            catch (Exception e)
            {
                await error.HandleUnknownError(e, true);
            }
        }

        /// <summary>
        /// The assignment cannot throw, so the catch is only there for consistency. Because it runs
        /// through an EventCallback, the component re-renders afterwards. For example,
        /// ChangeStep(0) shows the merchant panel and removes PaymentForm.
        /// </summary>
        protected async Task ChangeStep(int step)
        {
            try
            {
                currentStep = step;
            }
            catch (Exception e)
            {
                await error.HandleUnknownError(e, true);
            }
        }

        /// <summary>
        /// Stores the chosen merchant, marks it known and moves to step 1 in one handler. On the
        /// next render the panel is hidden, PaymentForm appears and the Payment Info button is
        /// enabled.
        /// </summary>
        protected async Task OnMerchantSet(QuadeRio.Shared.MerchantPubInfo merchantInfo)
        {
            try
            {
                payInfo.merchantInfo = merchantInfo;
                payInfo.MerchantKnown = true;
                currentStep = 1;
            }
            catch (Exception e)
            {
                await error.HandleUnknownError(e, true);
            }
        }

        /// <summary>
        /// Stores whatever merchant value the search form passes back and clears MerchantKnown.
        /// currentStep is left unchanged, so the user stays on the merchant panel.
        /// </summary>
        protected async Task OnMerchantReset(QuadeRio.Shared.MerchantPubInfo merchantInfo)
        {
            try
            {
                payInfo.merchantInfo = merchantInfo;
                payInfo.MerchantKnown = false;
            }
            catch (Exception e)
            {
                await error.HandleUnknownError(e, true);
            }
        }



        /// <summary>
        /// Only flips PaymentComplete, so PaymentForm stays visible at step 1 with the new-payment
        /// button above it.
        /// </summary>
        protected async Task OnPaymentSuccess()
        {
            try
            {
                PaymentComplete = true;
            }
            catch (Exception e)
            {
                await error.HandleUnknownError(e, true);
            }
        }


        /// <summary>
        /// Follows the same sequence as OnInitializedAsync. SetupNewForm has no await on its normal
        /// path, so the whole reset finishes before the re-render and the spinner may never be
        /// seen.
        /// </summary>
        protected async Task ResetForm()
        {
            try
            {
                loading = true;
                await SetupNewForm();

                loading = false;
            }
            catch (Exception e)
            {
                await error.HandleUnknownError(e, true);
            }
        }
    }
}
