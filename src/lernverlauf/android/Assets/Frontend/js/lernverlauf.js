// Calls the app's web server and lists the learners on the start page.
var lernverlauf = {
  request: function (path, done) {
    var xhr = new XMLHttpRequest();
    xhr.open('GET', '/request/' + path);
    xhr.onload = function () { done(xhr.status == 200 ? JSON.parse(xhr.responseText) : null); };
    xhr.send();
  },

  showCandidates: function (list) {
    var selected = new URLSearchParams(window.location.search).get('candidateId');
    lernverlauf.request('persistance/candidatelist', function (candidates) {
      (candidates || []).forEach(function (candidate) {
        var item = document.createElement('li');
        item.textContent = candidate.PreName + ' ' + candidate.SurName + ' (' + candidate.Classes + ')';
        if (selected && (String(candidate.Id) == selected || candidate.Identifier == selected)) {
          item.className = 'selected';
        }
        list.appendChild(item);
      });
    });
  },

  // The sign-in button of an interface that signs in through the browser: hidden while signed in;
  // the app shows the start page again once the sign-in has ended.
  signInButton: function (button) {
    lernverlauf.request('interface/gui?function=checklogin', function (signedIn) { button.hidden = signedIn === true; });
    button.onclick = function () { lernverlauf.request('interface/login', function () { }); };
  },

  // The sign-in form (fields "user" and "pass") of an interface that signs in with user and
  // password: hidden while signed in; calls done() once signed in.
  signInForm: function (form, done) {
    lernverlauf.request('interface/gui?function=checklogin', function (signedIn) {
      form.hidden = signedIn === true;
      if (signedIn === true) done();
    });
    form.onsubmit = function (event) {
      event.preventDefault();
      var xhr = new XMLHttpRequest();
      xhr.open('POST', '/request/interface/gui?function=login');
      xhr.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
      xhr.onload = function () {
        var signedIn = xhr.status == 200 && JSON.parse(xhr.responseText) === true;
        form.hidden = signedIn;
        form.elements.message.value = signedIn ? '' : 'Anmeldung fehlgeschlagen';
        if (signedIn) done();
      };
      xhr.send('user=' + encodeURIComponent(form.elements.user.value) + '&pass=' + encodeURIComponent(form.elements.pass.value));
    };
  },

  // The button that hands the learner back to the other app: calls the page's ?callback= URL (a
  // /request/ path); hidden when the page has none.
  callbackButton: function (button) {
    var callback = new URLSearchParams(window.location.search).get('callback');
    button.hidden = !callback;
    button.onclick = function () { lernverlauf.request(callback.replace(/^\/request\//, ''), function () { }); };
  }
};
