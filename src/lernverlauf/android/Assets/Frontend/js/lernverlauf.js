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
  }
};
