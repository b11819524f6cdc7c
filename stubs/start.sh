#!/usr/bin/env bash
# Starts every stand-in and broker the example and the tests use, on 127.0.0.1:
#   MongoDB stand-in (stubs/mongo) :27017, Redis :6379, RabbitMQ :5672 with the "product" queue,
#   Kafka mock cluster (stubs/kafka, address written to stubs/.kafka-url, its pid to stubs/.kafka-pid),
#   s3rver :4568 with bucket "example", and the Elasticsearch/OpenSearch/Typesense stand-in
#   (stubs/search) :9200.
# Installs what is missing first. Logs go to stubs/.logs.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p .logs .s3

if ! command -v redis-server >/dev/null || ! command -v rabbitmq-server >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq redis-server rabbitmq-server >/dev/null
fi
[ -d mongo/node_modules ] || (cd mongo && npm install --no-audit --no-fund --silent)
[ -d s3/node_modules ] || (cd s3 && npm install --no-audit --no-fund --silent)

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_port() { for _ in $(seq 1 120); do listening "$1" && return 0; sleep 0.5; done; echo "port $1 did not open" >&2; return 1; }

listening 6379 || redis-server --daemonize yes --bind 127.0.0.1 --port 6379 --save "" --appendonly no >/dev/null
# Each server is itself the background job, with its output in a log, so no shell is left holding
# the caller's output open.
listening 27017 || { nohup node mongo/server.js 27017 > .logs/mongo.log 2>&1 & }
listening 4568 || { nohup s3/node_modules/.bin/s3rver -d .s3 -a 127.0.0.1 -p 4568 --configure-bucket example > .logs/s3.log 2>&1 & }
listening 9200 || { nohup node search/server.js 9200 > .logs/search.log 2>&1 & }
if ! listening 5672; then
  rabbitmq-server -detached >/dev/null 2>&1
  for _ in $(seq 1 60); do rabbitmqctl await_startup >/dev/null 2>&1 && break; sleep 1; done
fi
rabbitmqctl eval 'rabbit_amqqueue:declare(rabbit_misc:r(<<"/">>, queue, <<"product">>), true, false, [], none, <<"cli">>).' >/dev/null

# The mock cluster is started anew each time: it keeps the consumer group members of processes that
# have gone, and a new member then waits for their session to time out before it gets partitions.
# Only the one this checkout started, whose pid is kept in .kafka-pid, is stopped, if it still runs.
if [ -s .kafka-pid ] && grep -qs KafkaStandIn.dll "/proc/$(cat .kafka-pid)/cmdline"; then kill "$(cat .kafka-pid)"; fi
rm -f .kafka-url .kafka-pid
dotnet build kafka/KafkaStandIn.csproj -v q -nologo >/dev/null
nohup dotnet kafka/bin/Debug/net10.0/KafkaStandIn.dll "$PWD/.kafka-url" > .logs/kafka.log 2>&1 &
echo $! > .kafka-pid
for _ in $(seq 1 60); do [ -s .kafka-url ] && break; sleep 0.5; done

for port in 6379 27017 4568 9200 5672 "$(cut -d: -f2 .kafka-url)"; do wait_port "$port"; done
echo "stand-ins up; kafka at $(cat .kafka-url)"
