// Loads the Joule web client for the bot; the host fills in the URL and the bot name.
(function () {
  var script = document.createElement("script");
  script.src = "{{JOULE_URL}}";
  script.setAttribute("data-bot-name", "{{JOULE_BOT_NAME}}");
  document.head.appendChild(script);
})();
