// Stand-in for Elasticsearch, OpenSearch and Typesense: none of these servers can be had on this
// machine, so this plain HTTP server answers the calls Melnoren's health checks make, and nothing else:
// GET / (the Elasticsearch product check), HEAD / (the ping) and GET /health (Typesense).
// Start: node server.js [port]   (default 9200)
const http = require("http");

const port = Number(process.argv[2] || 9200);

http.createServer((request, response) => {
  const path = request.url.split("?")[0];
  response.setHeader("X-elastic-product", "Elasticsearch");
  response.setHeader("content-type", "application/json");
  if (path === "/health") {
    response.end(JSON.stringify({ ok: true }));
  } else if (path === "/") {
    response.end(request.method === "HEAD" ? undefined : JSON.stringify({
      name: "stand-in", cluster_name: "stand-in", tagline: "You Know, for Search",
      version: { number: "7.17.5", build_flavor: "default", lucene_version: "8.11.1" }
    }));
  } else {
    response.statusCode = 404;
    response.end(JSON.stringify({ error: "not found" }));
  }
}).listen(port, "127.0.0.1", () => console.log(`search stand-in listening on 127.0.0.1:${port}`));
