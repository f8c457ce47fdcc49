/*
 * Sells one annual subscription through Unity IAP and registers the buyer with a backend. Start
 * builds the product ID from the app identifier and initializes purchasing with this object as
 * listener. OnInitialized keeps the store controller, hides the subscribe button for active
 * subscribers and fills in the price. A purchase validates the receipt, saves the token and
 * platform to PlayerPrefs and posts the user info to the server, falling back to a failure report
 * when that post is rejected. The result popup keeps a spinner up until UpdateResponseMessage sets
 * hasProcessed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Extension;
using UnityEngine.Purchasing.Security;

public class SubscriptionController : MonoBehaviour, IDetailedStoreListener
{
    /// <summary>
    /// Null until OnInitialized runs. Every store query here dereferences it, so price, purchase
    /// and subscription checks all need initialization to have succeeded.
    /// </summary>
    private IStoreController m_StoreController;

    [SerializeField] private FirebaseManager firebaseManagerScript;
    [SerializeField] private ServerCommunication serverCommunicationScript;

    [SerializeField] private string packageName;
    /// <summary>
    /// Holds only the suffix until ProductSetup adds the package name in front.
    /// </summary>
    [SerializeField] public string annualSubscriptionProductId = ".annual_subscription";

    [SerializeField] private GameObject openSubscriptionPanelButton;
    [SerializeField] private GameObject subscriptionPanel;
    [SerializeField] private TextMeshProUGUI subscriptionRegisterPrice;
    [SerializeField] private TextMeshProUGUI subscriptionOnlyPrice;


    [Header("Result Popup")]
    [SerializeField] private GameObject resultPopup;
    [SerializeField] private TextMeshProUGUI resultMessage;
    [SerializeField] private GameObject resultSpinner;
    [SerializeField] private GameObject resultReturnButton;
    /// <summary>
    /// Gate for SpawnResultPopup: cleared when a purchase starts, and set by UpdateResponseMessage
    /// once a result message is shown.
    /// </summary>
    private bool hasProcessed = false;

    [SerializeField] private TextMeshProUGUI debugText;

    /// <summary>
    /// Registration details and purchase data collected across the flow and serialized for both
    /// backend requests.
    /// </summary>
    private UserInfo userInfo = new UserInfo();

    void Start()
    {
        serverCommunicationScript = GameObject.Find("Server Communication Manager").GetComponent<ServerCommunication>();
        packageName = Application.identifier;

        // A saved isSubscribed key, whatever its value, restores the stored subscription fields;
        // otherwise only the package name is filled in.
        if(PlayerPrefsHandler.HasValueSaved("isSubscribed")){
            userInfo = PlayerPrefsHandler.GetSubcriptionData();
        }
        else
            userInfo.package_name = packageName;

        // ProductSetup must run before InitializePurchasing so the product is registered under its
        // full ID.
        ProductSetup();
        InitializePurchasing();
    }

    void ProductSetup(){
        // Prepends to the current value, so calling it twice would add the prefix twice. For
        // example, identifier "A.B.C" gives "a.b.c.annual_subscription".
        annualSubscriptionProductId = packageName.ToLower() + annualSubscriptionProductId;
    }

    void InitializePurchasing()
    {
        var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());

        // Add all your products here with their product type
        builder.AddProduct(annualSubscriptionProductId, ProductType.Subscription);
        // Initialization is asynchronous; the store answers through OnInitialized or one of the
        // OnInitializeFailed overloads on this object.
        UnityPurchasing.Initialize(this, builder);
    }

    public void SetSubscriptionPriceText(){
        var product = m_StoreController.products.WithStoreSpecificID(annualSubscriptionProductId);
        string price = product.metadata.localizedPriceString;
        string currencyCode = product.metadata.isoCurrencyCode;  // This gives the currency code (e.g., "USD", "EUR")

        // Both labels get the same localized price followed by the ISO currency code.
        subscriptionRegisterPrice.text = price + " " + currencyCode;
        subscriptionOnlyPrice.text = price + " " + currencyCode;
    }

    public void BuySubscription(){
        // Cleared first so the popup waits for this purchase's outcome rather than an earlier one.
        hasProcessed = false;

        m_StoreController.InitiatePurchase(annualSubscriptionProductId);
        // The popup opens at once; the store reports the result later through ProcessPurchase or
        // OnPurchaseFailed.
        StartCoroutine(SpawnResultPopup());
    }

    // Handle successful initialization
    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        Debug.Log("In-App Purchasing successfully initialized");
        m_StoreController = controller;

        // Hides the subscribe entry point for users the store reports as actively subscribed.
        if(IsSubscribed(annualSubscriptionProductId))
        {
            openSubscriptionPanelButton.SetActive(false);
        }

        SetSubscriptionPriceText();
    }

    // Handle initialization failure
    public void OnInitializeFailed(InitializationFailureReason error)
    {
        // Routes the older overload through the detailed one with no extra message.
        OnInitializeFailed(error, null);
    }

    public void OnInitializeFailed(InitializationFailureReason error, string message)
    {
        var errorMessage = $"Purchasing failed to initialize. Reason: {error}.";

        if (message != null)
        {
            errorMessage += $" More details: {message}";
        }

        Debug.Log(errorMessage);
    }

    // Handle the purchase process
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args)
    {
        var product = args.purchasedProduct;
        userInfo.subscription_id = product.definition.id;

        // Log the purchase details
        Debug.Log("Purchase Complete - Product: " + product.definition.id);

        // Validate the purchase
        var validator = new CrossPlatformValidator(GooglePlayTangle.Data(), AppleTangle.Data(), Application.identifier);
        // Validation checks the receipt locally against the Google Play and Apple key data and the
        // app identifier. An invalid receipt throws and lands in the catch, which shows the error
        // in the popup.
        try
        {
            var result = validator.Validate(args.purchasedProduct.receipt);
            RetrieveInfoFromReceipt(result);
            // Not awaited. It reads the receipt again from the store controller rather than from
            // args.
            PostSubscriptionToBackend();
        }
        catch (System.Exception e)
        {
            UpdateResponseMessage("Error: " + e.Message);
        }

        // Returned on every path, so the store finishes the transaction even if validation failed,
        // and possibly before the backend post completes.
        return PurchaseProcessingResult.Complete;
    }

    /// <summary>
    /// For each receipt, a Google Play receipt supplies its purchase token and an Apple receipt its
    /// original transaction ID. Either kind tags the platform and marks the user as subscribed in
    /// PlayerPrefs. If there are several receipts, the last match wins in userInfo.
    /// </summary>
    void RetrieveInfoFromReceipt(IPurchaseReceipt[] result)
    {
        Debug.Log("Receipt is valid. Contents:");
        foreach (IPurchaseReceipt productReceipt in result)
        {
            Debug.Log(productReceipt.productID);
            Debug.Log(productReceipt.purchaseDate);
            Debug.Log(productReceipt.transactionID);

            GooglePlayReceipt google = productReceipt as GooglePlayReceipt;
            if (null != google)
            {
                Debug.Log("PURCHASE TOKEN FROM GOOGLE: " + google.purchaseToken);
                userInfo.purchase_token = google.purchaseToken;
                userInfo.type = "Android";
                PlayerPrefsHandler.SaveData("isSubscribed", true);
                // Persists whatever email and name userInfo currently holds, together with this
                // package and product ID.
                PlayerPrefsHandler.SaveSubscriptionData(userInfo.type, userInfo.email, userInfo.display_name, packageName, annualSubscriptionProductId);
            }

            AppleInAppPurchaseReceipt apple = productReceipt as AppleInAppPurchaseReceipt;
            if (null != apple)
            {
                Debug.Log(apple.originalTransactionIdentifier);
                Debug.Log(apple.subscriptionExpirationDate);
                Debug.Log(apple.cancellationDate);
                Debug.Log(apple.quantity);

                userInfo.purchase_token = apple.originalTransactionIdentifier;
                userInfo.type = "Ios";
                PlayerPrefsHandler.SaveData("isSubscribed", true);
                PlayerPrefsHandler.SaveSubscriptionData(userInfo.type, userInfo.email, userInfo.display_name, packageName, annualSubscriptionProductId);
            }
        }
    }

    /// <summary>
    /// Validates the receipt the store controller holds for the subscription and returns userInfo
    /// with its token and platform filled in. Throws if validation fails.
    /// </summary>
    UserInfo GetSubscriptionPurchaseToken(){
        var product = m_StoreController.products.WithStoreSpecificID(annualSubscriptionProductId);
        var validator = new CrossPlatformValidator(GooglePlayTangle.Data(), AppleTangle.Data(), Application.identifier);

        var result = validator.Validate(product.receipt);

        RetrieveInfoFromReceipt(result);

        return this.userInfo;
    }

    public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason)
    {
        string message = "Purchase failed - ";

        // Only three reasons get their own text; any other is reported as an unknown error.
        switch (failureReason)
        {
            case PurchaseFailureReason.UserCancelled:
                message += "Purchase cancelled by user.";
                break;
            case PurchaseFailureReason.PurchasingUnavailable:
                message += "Purchasing currently unnavailable.";
                break;
            case PurchaseFailureReason.ProductUnavailable:
                message += "Product currently unnavailable.";
                break;
            default:
                message += "Unkown error.";
                break;
        }

        Debug.Log(message);
        // Setting the message also releases the waiting result popup.
        UpdateResponseMessage(message);
    }

    public void OnPurchaseFailed(Product product, PurchaseFailureDescription failureDescription)
    {
        string message = "Purchase failed - ";
        // Pending and invalid-signature failures, and any reason not listed here, leave only the
        // "Purchase failed - " prefix.
        switch (failureDescription.reason)
        {
            case PurchaseFailureReason.UserCancelled:
                message += "Purchase cancelled by user.";
                break;
            case PurchaseFailureReason.PurchasingUnavailable:
                message += "Purchasing currently unnavailable.";
                break;
            case PurchaseFailureReason.ProductUnavailable:
                message += "Product currently unnavailable.";
                break;
            case PurchaseFailureReason.Unknown:
                message += "Unkown error.";
                break;
            case PurchaseFailureReason.ExistingPurchasePending:
                break;
            case PurchaseFailureReason.SignatureInvalid:
                break;
        }

        Debug.Log(message);
        UpdateResponseMessage(message);
    }

    public bool IsSubscribed(string subscriptionID)
    {
        var product = m_StoreController.products.WithID(subscriptionID);

        // With no receipt there is nothing to check, so the product counts as not subscribed.
        if (product.receipt == null) return false;

        SubscriptionManager subscriptionManager = new SubscriptionManager(product, null);
        SubscriptionInfo subscriptionInfo = subscriptionManager.getSubscriptionInfo();
        // Only Result.True counts; any other result counts as not subscribed.
        return subscriptionInfo.isSubscribed() == Result.True;
    }

    public void UpdateResponseMessage(string message)
    {
        // Sets the flag SpawnResultPopup waits on, then shows the text.
        hasProcessed = true;
        resultMessage.text = message;
    }

    public void ToggleSubscriptionPanel(){
        // Refreshes the price on every call, so this also needs the store to be initialized.
        SetSubscriptionPriceText();
        subscriptionPanel.SetActive(!subscriptionPanel.activeInHierarchy);
    }

    public void ToggleResultPopup(){
        // Resets to the processing state whether the popup opens or closes; hasProcessed is not
        // touched.
        resultPopup.SetActive(!resultPopup.activeInHierarchy);
        
        // Makes the spinner visible and the button invisible
        resultSpinner.SetActive(true);
        resultMessage.text = "Processing request...";
        resultReturnButton.SetActive(false);
    }

    IEnumerator SpawnResultPopup(){
        resultPopup.SetActive(true);

        // Checked once per frame until UpdateResponseMessage sets the flag; only then does the
        // return button replace the spinner.
        yield return new WaitUntil(() => hasProcessed == true);

        resultSpinner.SetActive(false);
        resultReturnButton.SetActive(true);
    }

    /// <summary>
    /// Stores the registration details that PostSubscriptionToBackend later sends along with the
    /// purchase data.
    /// </summary>
    public void SetUserInfo(string email, string name, string password){
        userInfo.email = email;
        userInfo.display_name = name;
        userInfo.password = password;
    }

    /// <summary>
    /// Declared async void, so ProcessPurchase starts it without waiting and returns Complete while
    /// the request is still in flight.
    /// </summary>
    public async void PostSubscriptionToBackend()
    {
        string baseURL = serverCommunicationScript.GetBaseURL();
        string endpointURL = "";

        // Re-validates the stored receipt before the try block, so a validation error here is not
        // caught by this method's catch.
        UserInfo userInfoToSend = GetSubscriptionPurchaseToken();

        userInfoToSend.version = Application.version;
        // The version is set on the object before serializing, so it travels in the body as well
        // as in the X-App-Version header.
        string jsonData = JsonUtility.ToJson(userInfoToSend);

        try
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-App-Version", Application.version);

                HttpResponseMessage response = await httpClient.PostAsync(baseURL + endpointURL, new StringContent(jsonData, System.Text.Encoding.UTF8, "application/json"));
                string responseMessage = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    Debug.Log("POST SUBSCRIPTION API message: " + responseMessage);

                    UpdateResponseMessage("Success! Use your credentials to login.");
                    firebaseManagerScript.ClearGeneralOutput();

                    // After a successful post, the subscription panel is closed if it is open;
                    // otherwise the register panel is toggled instead.
                    if(subscriptionPanel.activeInHierarchy)
                        ToggleSubscriptionPanel();
                    else
                        firebaseManagerScript.ToggleRegisterPanel();
                }
                else
                {
                    Debug.Log("FAILED TO CREATE ACCOUNT message: " + responseMessage);
                    // A rejected post falls back to reporting the failure to the server, and that
                    // call sets the popup message.
                    PostAccountCreationFailureRequest();
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError("Error: " + e.Message);
            // Shows the error so the waiting popup stops spinning.
            UpdateResponseMessage("Error: " + e.Message);
        }
    }

    public async void PostAccountCreationFailureRequest(bool isDifferentSession = false)
    {
        // Passing true also opens the result popup here and waits on it.
        if(isDifferentSession)
            StartCoroutine(SpawnResultPopup());

        string baseURL = serverCommunicationScript.GetBaseURL();
        string endpointURL = "/subscription/create/failure";

        var userInfoToSend = this.userInfo;
        userInfoToSend.password = ""; // We don't need to send the password (for security reasons)

        string jsonData = JsonUtility.ToJson(userInfoToSend);
        Debug.Log("email data: " + jsonData);

        try
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-App-Version", Application.version);

                HttpResponseMessage response = await httpClient.PostAsync(baseURL + endpointURL, new StringContent(jsonData, System.Text.Encoding.UTF8, "application/json"));
                string responseMessage = await response.Content.ReadAsStringAsync();

                // Both outcomes set a popup message; only the wording differs.
                if (response.IsSuccessStatusCode)
                {
                    Debug.Log("POST SUBSCRIPTION API message: " + responseMessage);
                    string updateResponseMessage = "Subscription purchased but account creation failed. An email was sent to the Numero support team.";
                    UpdateResponseMessage(updateResponseMessage);
                }
                else
                {
                    Debug.Log("FAILED TO SEND EMAIL - API message: " + responseMessage);
                    var failureMessageObject = JsonUtility.FromJson<FailureMessage>(responseMessage);
                    UpdateResponseMessage("Failed to create account, please get in touch with our support team.");
                }
            }
        }
        catch (System.Exception e)
        {
            // An exception is only logged; the popup message and hasProcessed stay as they were.
            Debug.LogError("Error: " + e.Message);
        }
    }
}
