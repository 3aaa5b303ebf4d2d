namespace SelviVia.Client.Services;
