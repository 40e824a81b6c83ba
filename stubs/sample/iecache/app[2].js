http://localhost:2013/_layouts/15/app.js
