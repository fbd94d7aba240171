// Hands the host Joule's URL and bot name from the launchpad's configuration.
(function () {
  var services = (window["sap-ushell-config"] || {}).services || {};
  var joule = (services.Joule || {}).config || {};
  window.external.getPrivateEpcm().SetJouleBootstrapInfo(joule.url || "", joule.botName || "", location.origin);
})();
