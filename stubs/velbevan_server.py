#!/usr/bin/env python3
"""Stand-in for a VelbeVan server's web API, for running FentaRa where no such server can be had.

It serves the calls that FentaRa's BrivemexApiWrapper makes, under whatever base path -s names
(http://127.0.0.1:PORT/Designer gives /Designer/api/...), for one account, and keeps the
customization sets and data-configuration sets that it receives in memory. The first line on
stdout names the port; each request is logged on stderr.

    python3 stubs/velbevan_server.py --port 0 --user admin --password secret --db-id GUID
"""
import argparse
import base64
import io
import json
import sys
import uuid
import zipfile
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

# Customization set types by the name that a package's root element gives in its type attribute.
TYPE_IDS = {'Basic': '4f737953-c298-4020-842d-1a42455329c2'}


class ApiError(Exception):
    def __init__(self, status, message, detail=''):
        super().__init__(message)
        self.status, self.message, self.detail = status, message, detail


def local_name(tag):
    return tag.rsplit('}', 1)[-1]


def read_package(request):
    """The XML of a posted package (the file itself, or the one .xml at the root of a zip) and its root."""
    name = request.get('Name') or ''
    try:
        data = base64.b64decode(request.get('Base64Content') or '', validate=True)
        if zipfile.is_zipfile(io.BytesIO(data)):
            with zipfile.ZipFile(io.BytesIO(data)) as archive:
                xml_names = [n for n in archive.namelist() if '/' not in n and n.lower().endswith('.xml')]
                if len(xml_names) != 1:
                    raise ApiError(400, 'Invalid package', f'{name} holds {len(xml_names)} .xml files at its root, not one.')
                data = archive.read(xml_names[0])
        return data, ET.fromstring(data)
    except (ValueError, ET.ParseError, zipfile.BadZipFile) as e:
        raise ApiError(400, 'Invalid package', f'{name}: {e}')


class Store:
    def __init__(self, user, password, db_id):
        self.user, self.password, self.db_id = user, password, db_id
        self.tokens = set()
        self.customization_sets = {}  # id -> {'name', 'type', 'xml'}
        self.data_configuration_sets = {}  # id -> {'name', 'xml'}

    def check_token(self, token):
        if str(token).lower() not in self.tokens:
            raise ApiError(401, 'Authorization has been denied for this request.', 'The token is unknown or has expired.')

    @staticmethod
    def keep(sets, name, record):
        """Stores a set under its name: one of the same name is replaced and keeps its id."""
        set_id = next((i for i, s in sets.items() if s['name'] == name), str(uuid.uuid4()))
        sets[set_id] = dict(record, name=name)
        return set_id

    def post_customization_set(self, body):
        self.check_token((body.get('ApiInfo') or {}).get('Token'))
        xml, root = read_package(body.get('Request') or {})
        name, type_name = root.get('name'), root.get('type')
        if not name:
            raise ApiError(400, 'Invalid package', 'The root element has no name attribute.')
        if type_name not in TYPE_IDS:
            raise ApiError(400, f'Unsupported customization set type: {type_name}')
        return self.keep(self.customization_sets, name, {'type': TYPE_IDS[type_name], 'xml': xml})

    def post_data_configuration_set(self, body):
        self.check_token((body.get('ApiInfo') or {}).get('Token'))
        xml, root = read_package(body.get('Request') or {})
        name = next((e.text for e in root if local_name(e.tag) == 'Name'), None)
        if local_name(root.tag) != 'DataConfigDeploymentPackageClass' or not name:
            raise ApiError(400, 'Invalid package', 'Expected a DataConfigDeploymentPackageClass with a Name.')
        return self.keep(self.data_configuration_sets, name, {'xml': xml})

    def get_customization_set(self, query):
        self.check_token(query.get('request.ApiInfo.Token', ''))
        found = self.customization_sets.get(query.get('request.Request', '').lower())
        if found is None:
            raise ApiError(404, 'Customization set not found.', query.get('request.Request', ''))
        return {'Name': found['name'] + '.xml', 'Base64Content': base64.b64encode(found['xml']).decode()}

    def query(self, body):
        self.check_token((body.get('ApiInfo') or {}).get('Token'))
        request = body.get('Request') or {}
        entity = request.get('entity') or {}
        if entity.get('name') != 'customizationset':
            return {'Records': None, 'Message': f"Entity '{entity.get('name')}' is not known.", 'IsSuccess': False}
        alias = entity.get('alias') or 'customizationset'
        where = request.get('where') or {}
        conditions = where.get('conditionlist') or []
        combine = {'and': all, 'or': any}.get((where.get('type') or 'and').lower())
        fields = {f'{alias}.customizationsetid': 'id', f'{alias}.name': 'name', f'{alias}.type': 'type'}
        for c in conditions:
            if c.get('type') != 'equals' or (c.get('first') or '').lower() not in fields \
                    or not (c.get('second') or '').startswith('val(') or combine is None:
                return {'Records': None, 'Message': f'Condition {json.dumps(c)} is not supported.', 'IsSuccess': False}
        records = []
        for set_id, s in self.customization_sets.items():
            values = dict(s, id=set_id)
            if combine(str(values[fields[c['first'].lower()]]).lower() == c['second'][4:-1].lower() for c in conditions):
                records.append({f'{alias}_customizationsetid': set_id, f'{alias}_Name': s['name']})
        return {'Records': records, 'Message': f'{len(records)} records.', 'IsSuccess': True}


class Handler(BaseHTTPRequestHandler):
    store = None

    def route(self):
        url = urlsplit(self.path)
        start = url.path.find('/api/')
        return (url.path[start + 1:] if start >= 0 else url.path), {k: v[0] for k, v in parse_qs(url.query).items()}

    def answer(self, status, value):
        data = json.dumps(value).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def handle_call(self, calls, argument):
        route, query = self.route()
        call = calls.get(route)
        try:
            if call is None:
                raise ApiError(404, f'No API at {route}.')
            self.answer(200, call(self.store, query if argument is None else argument))
        except ApiError as e:
            self.answer(e.status, {'Message': e.message, 'MessageDetail': e.detail})

    def do_GET(self):
        self.handle_call(GET_CALLS, None)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        try:
            argument = json.loads(body or b'{}')
        except ValueError as e:
            return self.answer(400, {'Message': 'The request is invalid.', 'MessageDetail': str(e)})
        self.handle_call(POST_CALLS, argument)


def get_token(store, query):
    if query.get('username') != store.user or query.get('password') != store.password:
        return {'error': 'invalid_grant'}
    token = str(uuid.uuid4())
    store.tokens.add(token)
    return {'access_token': token, 'expires_in': 3600}


GET_CALLS = {
    'api/authorize/GetToken': get_token,
    'api/authorize/IsValidToken': lambda store, q: {'isValid': q.get('token', '').lower() in store.tokens},
    'api/configuration/GetDbId': lambda store, q: store.db_id,
    'api/OpenApi/GetCustomizationSetAsFile': Store.get_customization_set,
}
POST_CALLS = {
    'api/OpenApi/Query': Store.query,
    'api/OpenApi/PostCustomizationSetAsFile': Store.post_customization_set,
    'api/OpenApi/PostDataConfigurationSetAsFile': Store.post_data_configuration_set,
}


def main():
    parser = argparse.ArgumentParser(description='Stand-in for a VelbeVan server web API.')
    parser.add_argument('--port', type=int, default=0)
    parser.add_argument('--user', default='admin')
    parser.add_argument('--password', default='admin')
    parser.add_argument('--db-id', default=str(uuid.uuid4()))
    args = parser.parse_args()
    Handler.store = Store(args.user, args.password, args.db_id)
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    print(f'listening on port {server.server_address[1]}', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    sys.exit(main())
