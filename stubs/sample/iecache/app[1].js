http://localhost/sites/dev/_layouts/15/app.js
