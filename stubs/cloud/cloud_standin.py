"""Local stand-in for the cloud services the program's telemetry reaches (see README).

One loopback HTTP server: the moto server (object storage, metrics, logs, identity, and the
analytics projects), plus the two endpoints moto does not serve:
  POST /v1/apps/<project>/events   analytics events (REST JSON), for a project that exists in moto
  POST /1/events/<stream>          log events ({"events": [{"data": {...}}]}) of crash reports
Accepted events are kept in memory and listed by GET /standin/analytics-events and
GET /standin/log-events. At start it creates the bucket, log group, identity pool and analytics
project the program uses, and writes the settings that point the program here to --env-file.
"""
import argparse
import json
import os
import re
import threading
import time
import uuid

import boto3
from moto.moto_server.werkzeug_app import DomainDispatcherApplication, create_backend_app
from moto.pinpoint.models import pinpoint_backends
from werkzeug.serving import make_server
from werkzeug.wrappers import Request, Response

BUCKET = "melnoro-client-logs"
LOG_GROUP = "melnoro-client-analytics"
LOG_EVENTS_PATH = "/1/events/vpnclient.applicationlogs"

received = {"analytics-events": [], "log-events": []}
received_lock = threading.Lock()


def json_response(body, status=200, error_type=None):
    response = Response(json.dumps(body), status=status, content_type="application/json")
    response.headers["x-amzn-RequestId"] = str(uuid.uuid4())
    if error_type:
        response.headers["x-amzn-ErrorType"] = error_type
    return response


def project_exists(project_id):
    for regions in pinpoint_backends.values():
        for backend in regions.values():
            if project_id in backend.apps:
                return True
    return False


def put_events(request, project_id):
    if not project_exists(project_id):
        return json_response({"Message": "Application not found"}, 404, "NotFoundException")
    try:
        batch_items = request.get_json(force=True)["BatchItem"]
    except Exception:
        return json_response({"Message": "Body must hold a BatchItem object"}, 400, "BadRequestException")
    results = {}
    for endpoint_id, item in batch_items.items():
        event_results = {}
        for event_id, event in (item.get("Events") or {}).items():
            missing = [k for k in ("EventType", "Timestamp") if not event.get(k)]
            if missing:
                event_results[event_id] = {"StatusCode": 400, "Message": "Missing " + ", ".join(missing)}
                continue
            with received_lock:
                received["analytics-events"].append(
                    {"projectId": project_id, "endpointId": endpoint_id, "eventId": event_id,
                     "endpoint": item.get("Endpoint"), **event})
            event_results[event_id] = {"StatusCode": 202, "Message": "Accepted"}
        results[endpoint_id] = {"EndpointItemResponse": {"StatusCode": 202, "Message": "Accepted"},
                                "EventsItemResponse": event_results}
    return json_response({"Results": results}, 202)


def log_events(request):
    try:
        events = request.get_json(force=True)["events"]
        data = [event["data"] for event in events]
    except Exception:
        return json_response({"message": "Body must hold an events list of {data} items"}, 400)
    with received_lock:
        received["log-events"].extend(data)
    return json_response({})


class StandIn:
    def __init__(self):
        self.moto = DomainDispatcherApplication(create_backend_app)

    def __call__(self, environ, start_response):
        request = Request(environ)
        match = re.fullmatch(r"/v1/apps/([^/]+)/events", request.path)
        if request.method == "POST" and match:
            return put_events(request, match.group(1))(environ, start_response)
        if request.method == "POST" and request.path.startswith("/1/events/"):
            return log_events(request)(environ, start_response)
        if request.method == "GET" and request.path.startswith("/standin/"):
            kind = request.path[len("/standin/"):]
            if kind in received:
                with received_lock:
                    return json_response(received[kind])(environ, start_response)
        return self.moto(environ, start_response)


def create_resources(endpoint, region):
    session = boto3.session.Session(aws_access_key_id="standin", aws_secret_access_key="standin", region_name=region)
    session.client("s3", endpoint_url=endpoint).create_bucket(Bucket=BUCKET)
    session.client("logs", endpoint_url=endpoint).create_log_group(logGroupName=LOG_GROUP)
    pool = session.client("cognito-identity", endpoint_url=endpoint).create_identity_pool(
        IdentityPoolName="melnoro", AllowUnauthenticatedIdentities=True)
    project = session.client("pinpoint", endpoint_url=endpoint).create_app(CreateApplicationRequest={"Name": "melnoro"})
    return {
        "MELNORO_CLOUD_ENDPOINT": endpoint,
        "MELNORO_IDENTITY_POOL_ID": pool["IdentityPoolId"],
        "MELNORO_ANALYTICS_PROJECT_ID": project["ApplicationResponse"]["Id"],
        "MELNORO_LOG_EVENTS_ENDPOINT": endpoint + LOG_EVENTS_PATH,
    }


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=5055)
    parser.add_argument("--env-file", required=True)
    args = parser.parse_args()

    os.environ.setdefault("MOTO_PORT", str(args.port))
    server = make_server("127.0.0.1", args.port, StandIn(), threaded=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    settings = create_resources(f"http://127.0.0.1:{args.port}", "us-east-1")
    temp = args.env_file + ".tmp"
    with open(temp, "w") as env_file:
        env_file.writelines(f"export {name}={value}\n" for name, value in settings.items())
    os.replace(temp, args.env_file)
    print(f"cloud stand-in ready on 127.0.0.1:{args.port}, settings in {args.env_file}", flush=True)
    while True:
        time.sleep(3600)


if __name__ == "__main__":
    main()
