/*
 * Runs a two-step payment form. Step 1 gathers order, billing and card or bank-account details
 * through child form components, and step 2 shows the finished transaction. On start it reads the
 * sign-in state and, when the merchant's terminal has only one of card or ACH active, picks that
 * method itself. Amount and method changes recompute the convenience fee and total. Submit
 * validates the child forms and posts payInfo to a public or a signed-in payments endpoint. On a
 * "Success" reply it keeps the transaction, moves to step 2 and raises OnPaymentSuccess, and
 * exceptions are passed to the cascaded Error component.
 */
using QuadeRio.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.AspNetCore.Components.Forms;
using System;
using Microsoft.AspNetCore.Components.Authorization;
using System.Threading.Tasks;
using System.Net.Http.Json;
using Radzen;
using Radzen.Blazor;
using System.Net.Http;

namespace GarlaTix.Client.Shared.Pay
{
    public partial class PaymentForm
    {

        
        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        [Inject]
        private IWebAssemblyHostEnvironment HostEnvironment { get; set; }

        [Inject]
        private TooltipService tooltipService { get; set; }


        [Inject]
        private IHttpClientFactory ClientFactory { get; set; }

        [Inject]
        private NotificationService NotificationService { get; set; }


        /// <summary>
        /// Shared state that every method reads or changes and that Submit posts as the request
        /// body; it and its merchantInfo.TerminalInfo must be set before initialization, or
        /// CheckPaymentMethodAvail throws into the error handler.
        /// </summary>
        [Parameter]
        public PaymentFormInfo payInfo { get; set; }

        [Parameter]
        public EventCallback OnPaymentSuccess { get; set; }

        [Parameter]
        public EventCallback PaymentMethodChange { get; set; }

        /// <summary>
        /// Null or false sends the payment down the public path with full validation, whatever the
        /// signed-in state is.
        /// </summary>
        [Parameter]
        public bool? authUser { get; set; }

        /// <summary>
        /// Read only on the signed-in path, where skipValidation set to true lets Submit post
        /// without calling Validate.
        /// </summary>
        [Parameter]
        public AuthUserSettings authUserSettings { get; set; }


        [CascadingParameter]
        public Error error { get; set; }


        /// <summary>
        /// Cleared only after CheckPaymentMethodAvail finishes, so it stays true if initialization
        /// throws.
        /// </summary>
        bool loading = true;

        /// <summary>
        /// 1 while the form is being filled in, 2 once a payment call returns "Success".
        /// </summary>
        int currentStep { get; set; } = 0;
        bool showSummary { get; set; } = false;
        string summaryErrorMsg { get; set; }

        bool processing { get; set; } = false;

        /// <summary>
        /// True only when card and ACH are both active; when neither is active it is false and no
        /// method is chosen.
        /// </summary>
        bool multiPaymentMethods = true;

        AuthenticationState auth;

        TransactionPubInfo CompletedTrans { get; set; }

        /// <summary>
        /// Child forms whose Validate results Validate combines; if one is null the call throws,
        /// and Validate then reports failure.
        /// </summary>
        BillingInfoForm billingInfoForm;
        OrderInfoForm orderInfoForm;
        CardInfoForm cardInfoForm;
        ACHInfoForm achInfoForm;

        /// <summary>
        /// Anchor element for the terms tooltip.
        /// </summary>
        RadzenButton PayBtn;

        /// <summary>
        /// Blocks a second Submit from starting while the first is still awaiting the server, for
        /// example after a double click on the pay button.
        /// </summary>
        bool isSubmitting = false;





        protected override async Task OnInitializedAsync()
        {
            try
            {
                processing = false;
                showSummary = false;
                summaryErrorMsg = "Enter Payment Amount for Summary";
                currentStep = 1;
                auth = await AuthenticationStateProvider.GetAuthenticationStateAsync();

                // Runs after auth is read and before loading is cleared, so a single available
                // method is already chosen and summarized by the time the form first shows.
                await CheckPaymentMethodAvail();

                loading = false;
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }

        private async Task CheckPaymentMethodAvail()
        {
            if (payInfo.merchantInfo.TerminalInfo.CCActive == true && payInfo.merchantInfo.TerminalInfo.ACHActive == true)
            {
                multiPaymentMethods = true;
            }
            else
            {
                multiPaymentMethods = false;
                // When neither method is active, PayMethod is left as it was and no change event
                // is raised.
                if (payInfo.merchantInfo.TerminalInfo.CCActive == true)
                {
                    payInfo.PayMethod = "Credit";
                    // Goes through the same handler as a user choice, so the parent hears of the
                    // method and the fee summary is computed for it.
                    await OnPaymentMethodChange("Credit");
                }
                else if (payInfo.merchantInfo.TerminalInfo.ACHActive == true)
                {
                    payInfo.PayMethod = "ACH";
                    await OnPaymentMethodChange("ACH");
                }
            }
        }

        private void ShowTermsTooltip()
        {
            try
            {
            // The tooltip opens only while the terms box is unticked; otherwise this does nothing.
            if (!payInfo.termsAgreed)
            {
                tooltipService.Open(PayBtn.Element, "Please accept the Terms and Conditions",
                    new TooltipOptions() {Style="background-color: red;" });
            }
            }
            catch (Exception ex)
            {
                error.HandleUnknownError(ex, false).Wait();
            }
        }

        protected async Task OnPayAmountChanged(double PayAmount)
        {
            try
            {
                // Writes the amount back only when it differs, then always recomputes the summary.
                if (payInfo.orderInfo.PayAmount != PayAmount)
                {
                    payInfo.orderInfo.PayAmount = PayAmount;
                }

                await UpdatePaymentSummary();
            }
            catch(Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }

        private async Task OnPaymentMethodChange(Object PayMethod)
        {
            try
            {
                    // The parent receives the method as a string, for example "Credit" or "ACH".
                    await PaymentMethodChange.InvokeAsync(PayMethod.ToString());
                    // Validate and Submit clear the details of the method not chosen, so a method
                    // chosen again after a failed attempt gets its details back.
                    payInfo.cardInfo ??= new CardInfo();
                    payInfo.achInfo ??= new ACHInfo();
                    await UpdatePaymentSummary();

            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }

        private async Task UpdatePaymentSummary()
        {
            try
            {
           
            // Checks run in order: a positive amount, then a known merchant, then a recognized
            // method, and the first that fails picks the message shown in place of the summary.
            if (payInfo.orderInfo.PayAmount > 0)
            {
                if (payInfo.MerchantKnown)
                {
                    if (payInfo.PayMethod == "Credit")
                    {
                        // The fee comes from the credit rate's fixed and percentage parts, and the
                        // total is the amount plus the fee; if GetFee returned 1.50 on an amount
                        // of 20, TotalPayment would be 21.50.
                        double CConvenienceFee = SharedFunctions.GetFee(payInfo.orderInfo.PayAmount,
                                            payInfo.merchantInfo.CreditRate.transFixedFee,
                                            payInfo.merchantInfo.CreditRate.transPerFee);

                        payInfo.orderInfo.ConvenienceFee = CConvenienceFee;
                        payInfo.orderInfo.TotalPayment = payInfo.orderInfo.PayAmount + CConvenienceFee;

                        showSummary = true;

                    }
                    else if (payInfo.PayMethod == "ACH")
                    {
                        // Same calculation as for card, but with the ACH rate.
                        double AConvenienceFee = SharedFunctions.GetFee(payInfo.orderInfo.PayAmount,
                                            payInfo.merchantInfo.ACHRate.transFixedFee,
                                            payInfo.merchantInfo.ACHRate.transPerFee);

                        payInfo.orderInfo.ConvenienceFee = AConvenienceFee;
                        payInfo.orderInfo.TotalPayment = payInfo.orderInfo.PayAmount + AConvenienceFee;

                        showSummary = true;

                    }
                    else
                    {
                        showSummary = false;
                        summaryErrorMsg = "Select Payment Method for Summary";
                    }
                }
                else
                {
                    showSummary = false;
                    summaryErrorMsg = "Select Merchant";
                }
            }
            else
            {
                // Reached for a zero or negative amount, which hides the summary whatever the
                // merchant or method.
                showSummary = false;
                summaryErrorMsg = "Enter Payment Amount for Summary";
            }
            }
            catch (Exception ex)
            {
                await error.HandleUnknownError(ex, true);
            }
        }


        private async Task<bool> Validate()
        {
            try
            {
                bool PaymentInfoValidate = false;

                // All three child validators run before the results are combined, so each form is
                // checked even when another has already failed.
                bool BillingInfoValidate = billingInfoForm.Validate();
                bool OrderInfoValidate = orderInfoForm.Validate();

                if (payInfo.PayMethod == "Credit")
                {
                    PaymentInfoValidate = cardInfoForm.Validate();
                    payInfo.achInfo = null;
                }
                else if (payInfo.PayMethod == "ACH")
                {
                    PaymentInfoValidate = achInfoForm.Validate();
                    payInfo.cardInfo = null;
                }
                else
                {
                    // With no recognized method the payment details count as invalid, and neither
                    // detail object is cleared.
                    PaymentInfoValidate = false;
                }

                // Unticked terms fail validation even when every form is valid.
                if(payInfo.termsAgreed == false)
                {
                    PaymentInfoValidate = false;
                }

                return PaymentInfoValidate && BillingInfoValidate && OrderInfoValidate;
            }
            catch(Exception ex)
            {
                // Reporting failure here means Submit does not post after an exception.
                await error.HandleUnknownError(ex, true);
                return false;
            }
           
        }


        private async Task Submit()
        {
            if (isSubmitting)
            {
                return;
            }

            isSubmitting = true;

            try
            {
                try
                {
                    // Auth is read again because the user may have signed in or out since
                    // initialization.
                    auth = await AuthenticationStateProvider.GetAuthenticationStateAsync();

                    if (payInfo.PayMethod == "Credit")
                    {
                        payInfo.achInfo = null;
                    }
                    else if (payInfo.PayMethod == "ACH")
                    {
                        payInfo.cardInfo = null;
                    }

                    // Any one of these sends the payment to the public endpoint with full
                    // validation.
                    if (authUser == null || authUser == false || !auth.User.Identity.IsAuthenticated)
                    {
                        if (await Validate())
                        {
                            // Set before the post and cleared on every outcome, including the
                            // exception handler.
                            processing = true;

                            var client = ClientFactory.CreateClient("QuadeRio.ServerAPIPub");
                            var httpresponse = await client.PostAsJsonAsync("/_api/pub/Payments/Pay/", payInfo);

                            // The body is read whatever the HTTP status, and success is judged
                            // only by response_message being exactly "Success".
                            TransactionPubInfo submitresult = await httpresponse.Content.ReadFromJsonAsync<TransactionPubInfo>();

                            if (submitresult.response_message == "Success")
                            {
                                CompletedTrans = submitresult;


                                // A declined transaction still counts as a completed call: the
                                // payer gets a warning, but the form moves to step 2 and
                                // OnPaymentSuccess is raised.
                                if(CompletedTrans.ZentelixStatus == ZentelixTransStatus.Declined)
                                {
                                    NotificationService.Notify(NotificationSeverity.Warning, "Declined", "Sorry, your payment method was declined, please try again", 3000);
                                }

                                currentStep = 2;
                                processing = false;

                                await OnPaymentSuccess.InvokeAsync(null);
                            }
                            else
                            {
                                processing = false;
                                NotificationService.Notify(NotificationSeverity.Error, "Error", submitresult.response_message, 3000);
                            }

                        }
                    }
                    else
                    {
                        // Starts true so that skipping validation lets the post go ahead.
                        bool validate = true;

                        if (authUserSettings == null || authUserSettings.skipValidation == false)
                        {
                            validate = await Validate();
                        }


                        if (validate)
                        {
                            processing = true;

                            // This path uses a different named client and endpoint, and it has no
                            // declined warning.
                            var client = ClientFactory.CreateClient("QuadeRio.ServerAPI");
                            var httpresponse = await client.PostAsJsonAsync("/_api/shared/Payments/Pay/", payInfo);

                            TransactionPubInfo submitresult = await httpresponse.Content.ReadFromJsonAsync<TransactionPubInfo>();

                            if (submitresult.response_message == "Success")
                            {
                                CompletedTrans = submitresult;
                                currentStep = 2;
                                processing = false;

                                await OnPaymentSuccess.InvokeAsync(null);
                            }
                            else
                            {
                                processing = false;
                                NotificationService.Notify(NotificationSeverity.Error, "Error", submitresult.response_message, 3000);
                            }

                        }

                    }

                }
                catch (Exception ex)
                {
                    // The form comes back so the payer can try again.
                    processing = false;
                    await error.HandleUnknownError(ex, true);
                }
            }
            finally
            {
                // Runs on every exit, including the early return inside the inner try, so a later
                // Submit can run again.
                isSubmitting = false;
            }
        }

        /// <summary>
        /// Fills the form with fixed sample data. PayMethod is set to "Credit" before the summary
        /// update so the fee is worked out for an amount of 20. It does not go through
        /// OnPaymentMethodChange, so the parent is not told of the method, and cardInfo and
        /// billingInfo must already exist.
        /// </summary>
        private async Task FillTestInfo()
        {
         

            payInfo.orderInfo.PayAmount = 20;
            payInfo.PayMethod = "Credit";
            await UpdatePaymentSummary();
            payInfo.orderInfo.paymentNotes = "testing";
            payInfo.orderInfo.customRefNumber = "testPay";

            payInfo.billingInfo.billToFirstName = "Bob";
            payInfo.billingInfo.billToLastName = "Smith";
            payInfo.billingInfo.billToAddress1 = "123 fake st";
            payInfo.billingInfo.billToAddress2 = "Suite 100";
            payInfo.billingInfo.billToCity = "Indianapolis";
            payInfo.billingInfo.billToState = "IN";
            payInfo.billingInfo.billToPostalCode = "46236";
            payInfo.billingInfo.billToPhone = "8888888888";
            payInfo.billingInfo.billToCountry = "US";
            payInfo.billingInfo.billToEmail = "BobSmith@test.example";

            payInfo.cardInfo.cardHolderName = "Bob Smith";
            payInfo.cardInfo.cardNumber = "4005510000000013";
            payInfo.cardInfo.cardExpirationMonth = "02";
            payInfo.cardInfo.cardExpirationYear = "2023";
            payInfo.cardInfo.cardCVV = "123";
            payInfo.cardInfo.cardType = "VISA";

        }

    }


}
