# Stand-in for the servers AlsaLix talks to (Baidu netdisk, the product service, the file check), used by
# the tests and by a local run. It is reached as an HTTP proxy (plain http only) and routes by host and path.
# State lives in DATA_DIR (state.json, blobs by md5), seeded from stubs/seed/seed.json at the first start.
# Usage: python3 stubs/server.py PORT DATA_DIR
import base64, hashlib, io, json, os, re, secrets, sys, threading, time, traceback, urllib.request, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, unquote

DATA = sys.argv[2] if len(sys.argv) > 2 else 'data'
SVC = 'http://api.filesquare.example'
LOCK = threading.RLock()
S = {}
IMAGES = ('png', 'jpg', 'jpeg', 'gif', 'bmp')


def md5(b): return hashlib.md5(b).hexdigest()


def put_blob(data):
    m = md5(data)
    p = os.path.join(DATA, 'blobs', m)
    if not os.path.exists(p):
        with open(p, 'wb') as f: f.write(data)
    return m


def blob(m):
    p = os.path.join(DATA, 'blobs', re.sub('[^0-9a-f]', '', m or ''))
    if not m or not os.path.isfile(p): return None
    with open(p, 'rb') as f: return f.read()


def save():
    with open(os.path.join(DATA, 'state.tmp'), 'w') as f: json.dump(S, f)
    os.replace(os.path.join(DATA, 'state.tmp'), os.path.join(DATA, 'state.json'))


# ---- trees: dict path -> node {id, dir, md5, size, time}; the root "/" is implied
def norm(p): return '/' + '/'.join(x for x in (p or '').split('/') if x)
def parent(p): return norm(p.rsplit('/', 1)[0])
def base(p): return p.rsplit('/', 1)[-1]
def under(p, top): return p == top or top == '/' or p.startswith(top + '/')


def node(d, m='', size=0):
    S['next'] += 1
    return {'id': S['next'], 'dir': d, 'md5': m, 'size': size, 'time': int(time.time())}


def mkdirs(t, p):
    while p != '/' and p not in t:
        t[p] = node(1)
        p = parent(p)


def put(t, p, data):
    p = norm(p)
    mkdirs(t, parent(p))
    t[p] = node(0, put_blob(data), len(data))
    return p


def children(t, d): return sorted((p for p in t if parent(p) == d), key=lambda p: (-t[p]['dir'], p))
def remove(t, p):
    for k in [k for k in t if under(k, p) and p != '/']: del t[k]


def copy(t, src, dst):
    for k in [k for k in t if under(k, src)]:
        n = node(t[k]['dir'], t[k]['md5'], t[k]['size'])
        mkdirs(t, parent(dst + k[len(src):]))
        t[dst + k[len(src):]] = n


def content(c):
    if 'text' in c: return c['text'].encode()
    if 'b64' in c: return base64.b64decode(c['b64'])
    return bytes((i * 131 + (i >> 8) * 7) & 255 for i in range(c['gen']))


def seed():
    with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'seed', 'seed.json')) as f: s = json.load(f)
    S.update(next=100, signs={}, uploads={}, sessions={}, accounts={}, baidu={}, onedrive={}, square=[], shares=s['shares'])
    for n, a in s['accounts'].items():
        S['accounts'][n] = dict(a, tokens=[], cloud={}, offline=a.get('offline', []),
                               shares=[dict(v, link=SVC + '/s/' + v['shareId']) for v in a.get('shares', [])])
        for p, c in a['cloud'].items(): put(S['accounts'][n]['cloud'], p, content(c))
    for kind in ('baidu', 'onedrive'):
        for n, u in s[kind].items():
            S[kind][n] = dict(u, files={})
            for p, c in u['files'].items(): put(S[kind][n]['files'], p, content(c))
    for q in s['square']:
        data = content(q.pop('content'))
        S['square'].append(dict(q, md5=put_blob(data), size=len(data), time=int(time.time()), comments=[]))


# ---- answers: (status, headers, body)
def js(o, code=200): return code, {'Content-Type': 'application/json; charset=utf-8'}, json.dumps(o, ensure_ascii=False).encode()
def err(n, msg=''): return js({'errno': n, 'message': msg})


def serve(data, h, ctype='application/octet-stream'):
    """A download: Range (bytes=a-b, a-, -n) gives 206; HEAD is answered by the handler with the same headers."""
    if data is None: return 404, {}, b'not found'
    hd, total = {'Content-Type': ctype, 'Accept-Ranges': 'bytes'}, len(data)
    m = re.match(r'bytes=(\d*)-(\d*)$', (h.get('Range') or '').strip())
    if not m: return 200, hd, data
    a, b = m.groups()
    a, b = (int(a), min(int(b or total - 1), total - 1)) if a else (max(total - int(b or 0), 0), total - 1)
    if a > b or a >= total: return 416, dict(hd, **{'Content-Range': 'bytes */%d' % total}), b''
    hd['Content-Range'] = 'bytes %d-%d/%d' % (a, b, total)
    return 206, hd, data[a:b + 1]


def bfile(p, n): return {'fs_id': n['id'], 'server_filename': base(p), 'path': p, 'isdir': n['dir'],
                         'local_mtime': n['time'], 'size': n['size'], 'md5': n['md5']}


def bduser(h):
    m = re.search(r'(?:^|;)\s*BDUSS=([^;]*)', h.get('Cookie') or '')
    return next((u for u in S['baidu'].values() if m and u['bduss'] == m.group(1)), None)


def dlinks(files, ids):
    ret = []
    for i in ids:
        p = next((p for p, n in files.items() if n['id'] == int(i) and not n['dir']), None)
        if p is None: continue
        sign = secrets.token_hex(16)
        S['signs'][sign] = [files[p]['md5'], base(p)]
        ret.append({'fs_id': files[p]['id'], 'dlink': 'http://d.pcs.baidu.com/file/zip?sign=' + sign})
    return js({'errno': 0, 'dlink': ret})


def zipped(m, name):
    out = io.BytesIO()
    with zipfile.ZipFile(out, 'w', zipfile.ZIP_STORED) as z: z.writestr(zipfile.ZipInfo(name, (1980, 1, 1, 0, 0, 0)), blob(m))
    return out.getvalue()


def share(q):
    s = S['shares'].get(q.get('shareid', ''))
    if not s or str(s['uk']) != q.get('uk'): return s, None, err(2, 'share not found')
    if s['pwd'] and s['pwd'] != q.get('pwd'): return s, None, err(-9, 'wrong password')
    return s, next(u['files'] for u in S['baidu'].values() if u['uk'] == s['uk']), None


def baidu(host, path, q, f, h, method, body):
    if path == '/file/zip' and host in ('d.pcs.baidu.com', 'pcs.baidu.com'):
        s = S['signs'].get(q.get('sign'))
        return serve(zipped(*s), h, 'application/zip') if s else (404, {}, b'bad sign')
    if path.startswith('/share/'):
        s, files, e = share(q)
        if e: return e
        inside = [p for p in files if any(under(p, t) for t in s['paths'])]
        if path == '/share/download': return dlinks({p: files[p] for p in inside}, json.loads(f.get('fidlist', '[]')))
        d = norm(q.get('dir'))
        if q.get('dir') and d not in inside: return err(2, 'no such folder')
        return js({'errno': 0, 'list': [bfile(p, files[p]) for p in (children(files, d) if q.get('dir') else s['paths'])]})
    u = bduser(h)
    if u is None: return err(-6, 'not logged in')
    t = u['files']
    if path == '/rest/2.0/pcs/thumbnail':
        p = norm(q.get('path'))
        ok = p in t and base(p).rsplit('.', 1)[-1].lower() in IMAGES
        return serve(blob(t[p]['md5']) if ok else None, h, 'image/' + p.rsplit('.', 1)[-1].lower())
    if path == '/rest/2.0/pcs/superfile2':
        if q.get('uploadid') not in S['uploads']: return err(31299, 'unknown uploadid')
        return js({'errno': 0, 'md5': put_blob(body)})
    if path == '/api/list':
        d = norm(q.get('dir'))
        if d != '/' and not t.get(d, {}).get('dir'): return err(-9, 'no such folder')
        return js({'errno': 0, 'list': [bfile(p, t[p]) for p in children(t, d)]})
    if path == '/api/precreate':
        uid = secrets.token_hex(8)
        S['uploads'][uid] = norm(f.get('path'))
        return js({'errno': 0, 'uploadid': uid})
    if path == '/api/create':
        p = norm(f.get('path'))
        if f.get('isdir') == '1':
            mkdirs(t, p)
            return js(dict(bfile(p, t[p]), errno=0))
        if S['uploads'].pop(f.get('uploadid'), None) != p: return err(31299, 'unknown uploadid')
        parts = [blob(m) for m in json.loads(f.get('block_list', '[]'))]
        if None in parts or sum(map(len, parts)) != int(f.get('size', -1)): return err(31363, 'block missing or size mismatch')
        put(t, p, b''.join(parts))
        return js(dict(bfile(p, t[p]), errno=0))
    if path == '/api/filemanager' and q.get('opera') == 'delete':
        for p in json.loads(f.get('filelist', '[]')): remove(t, norm(p))
        return js({'errno': 0})
    if path == '/api/download': return dlinks(t, json.loads(f.get('fidlist', '[]')))
    return 404, {}, b'unknown'


def cfile(p, n): return {'fileName': base(p), 'path': p, 'dir': n['dir'], 'md5': n['md5'], 'size': n['size']}


def odfile(p, n): return {'id': str(n['id']), 'path': p, 'size': n['size'], 'dir': n['dir'], 'fileName': base(p),
                          'downloadLink': '' if n['dir'] else SVC + '/file/' + n['md5'],
                          'createTime': time.strftime('%Y-%m-%d %H:%M:%S', time.localtime(n['time']))}


def held(a):
    trees = [a['cloud']] + [S['baidu'][b]['files'] for b in a['baidu'] if b in S['baidu']]
    return {n['md5']: n['size'] for t in trees for n in t.values() if not n['dir']}


def fetch(link):
    """The offline download: the stand-in's own hosts through the routing, others from the network."""
    if urlsplit(link).hostname in HOSTS:
        code, _, data = route('GET', link, {}, b'')
        if code != 200: raise IOError('status %d' % code)
        return data
    with urllib.request.urlopen(link, timeout=20) as r: return r.read()


def service(path, q, f, h, method, body):
    if path.startswith('/file/'): return serve(blob(path[6:]), h)
    if path == '/user/login':
        a = S['accounts'].get(f.get('name'))
        if not a or a['password'] != f.get('password'): return err(1, '用户名或密码错误')
        a['tokens'].append(secrets.token_hex(16))
        return js({'errno': 0, 'token': a['tokens'][-1], 'name': f['name']})
    if path == '/pancSearch':
        text, page, found = q.get('text', ''), int(q.get('page') or 0), []
        for sid, s in sorted(S['shares'].items()):
            if s['pwd']: continue
            files = next(u['files'] for u in S['baidu'].values() if u['uk'] == s['uk'])
            for p in sorted(p for p in files if any(under(p, t) for t in s['paths'])):
                if text and text.lower() in base(p).lower():
                    title = re.sub(re.escape(text), lambda m: '<em>' + m.group(0) + '</em>', base(p), flags=re.I)
                    found.append({'title': title, 'shareid': sid, 'uk': str(s['uk']), 'size': str(files[p]['size']),
                                  'date': time.strftime('%Y-%m-%d', time.localtime(files[p]['time']))})
        return js({'errno': 0, 'list': found[page * 10:page * 10 + 10]})
    if path == '/square/list':
        num, page = int(q.get('num') or 100), int(q.get('page') or 0)
        return js({'errno': 0, 'list': S['square'][page * num:page * num + num]})
    if path == '/square/search':
        c = q.get('content', '').lower()
        return js({'errno': 0, 'list': [v for v in S['square'] if c in v['fileName'].lower() or c in v['message'].lower()][:int(q.get('num') or 10)]})
    if path == '/square/link':
        if not any(v['md5'] == q.get('md5') for v in S['square']): return err(1, '文件不存在')
        return js({'errno': 0, 'links': [SVC + '/file/' + q['md5']]})
    if path.startswith('/s/'):
        a, s = next(((a, s) for a in S['accounts'].values() for s in a['shares'] if s['shareId'] == path[3:]), (0, 0))
        if not s or s['pass'] != q.get('pass', ''): return err(1, '分享不存在或密码错误')
        return js({'errno': 0, 'list': [cfile(p, a['cloud'][p]) for p in s['paths'] if p in a['cloud']]})
    if path.startswith('/onedrive/upload/') and method == 'PUT':
        sid = path[17:]
        s = S['sessions'].get(sid)
        m = re.match(r'bytes (\d+)-(\d+)/(\d+)', h.get('Content-Range') or '')
        if s is None: return js({'error': {'code': 'itemNotFound', 'message': 'upload session not found'}}, 404)
        if not m: return js({'error': {'code': 'invalidRange', 'message': 'Content-Range missing'}}, 400)
        lo, hi, total = map(int, m.groups())
        if hi - lo + 1 != len(body) or hi >= total: return js({'error': {'code': 'invalidRange', 'message': 'length does not match'}}, 400)
        if any(lo <= y and x <= hi for x, y in s['got']):
            return js({'error': {'code': 'invalidRange', 'message': 'The fragment overlaps data that has already been received.'}}, 416)
        fn = os.path.join(DATA, 'sessions', sid)
        with open(fn, 'r+b' if os.path.exists(fn) else 'wb') as fh:
            fh.seek(lo)
            fh.write(body)
        s['got'].append([lo, hi])
        if sum(y - x + 1 for x, y in s['got']) < total: return js({}, 202)
        with open(fn, 'rb') as fh: data = fh.read()
        os.remove(fn)
        del S['sessions'][sid]
        t = S['onedrive'][s['user']]['files']
        p = put(t, s['path'], data)
        return js(odfile(p, t[p]), 201)
    name, a = next(((n, a) for n, a in S['accounts'].items() if q.get('token') and q.get('token') in a['tokens']), (None, None))
    if a is None: return err(-1, '登录已失效')
    cloud = a['cloud']
    if path == '/user/info': return js({'errno': 0, 'name': name})
    if path == '/baidu/users':
        return js({'errno': 0, 'list': [{'name': b, 'cookies': 'BDUSS=' + S['baidu'][b]['bduss']} for b in a['baidu']]})
    if path == '/baidu/bind':
        u = next((n for n, u in S['baidu'].items() if u is bduser({'Cookie': f.get('cookies')})), None)
        if u is None: return err(1, '百度账户无效')
        if u not in a['baidu']: a['baidu'].append(u)
        return err(0)
    if path == '/baidu/reload':
        a['baidu'] = [b for b in a['baidu'] if b in S['baidu']]
        return err(0)
    if path == '/cloud/list':
        d = norm(q.get('path'))
        if d != '/' and not cloud.get(d, {}).get('dir'): return err(2, '目录不存在')
        return js({'errno': 0, 'list': [cfile(p, cloud[p]) for p in children(cloud, d)]})
    if path == '/cloud/folder':
        mkdirs(cloud, norm(q.get('path')))
        return err(0)
    if path == '/cloud/delete':
        remove(cloud, norm(q.get('path')))
        return err(0)
    if path == '/cloud/copy':
        src, dst = norm(q.get('path')), norm(q.get('to'))
        if src not in cloud or under(dst, src): return err(2, '无法复制')
        copy(cloud, src, dst)
        return err(0)
    if path == '/cloud/link':
        if q.get('md5') not in held(a): return err(1, '文件不存在')
        return js({'errno': 0, 'links': [SVC + '/file/' + q['md5']]})
    if path == '/cloud/upload':
        m = f.get('contentMd5', '').lower()
        if held(a).get(m) != int(f.get('size') or -1): return err(1, '云端没有这个文件, 无法秒传')
        put(cloud, f.get('path'), blob(m))
        return err(0)
    if path == '/cloud/share':
        paths = [norm(p) for p in json.loads(f.get('paths') or '[]')]
        if not paths or any(p not in cloud for p in paths): return err(1, '文件不存在')
        sid = secrets.token_hex(4)
        a['shares'].append({'shareId': sid, 'link': SVC + '/s/' + sid, 'pass': f.get('pass', ''), 'paths': paths})
        return err(0)
    if path == '/cloud/shares':
        return js({'errno': 0, 'list': [{k: s[k] for k in ('shareId', 'link', 'pass')} for s in a['shares']]})
    if path == '/cloud/unshare':
        a['shares'] = [s for s in a['shares'] if s['shareId'] != q.get('shareId')]
        return err(0)
    if path == '/square/add':
        m = f.get('md5', '').lower()
        if m not in held(a) or not f.get('message') or not f.get('fileName'): return err(1, '文件不存在或留言为空')
        S['square'].insert(0, {'fileName': f['fileName'], 'md5': m, 'size': held(a)[m], 'time': int(time.time()),
                               'message': f['message'], 'from': name, 'comments': []})
        return err(0)
    if path == '/square/comment':
        v = next((v for v in S['square'] if v['md5'] == q.get('md5')), None)
        if v is None or not f.get('comment'): return err(1, '文件不存在或评论为空')
        v['comments'].append({'from': name, 'message': f['comment'], 'time': int(time.time())})
        return err(0)
    if path == '/offline/info':
        return js({'errno': 0, 'list': a['offline'], 'quotaCount': a['quota'], 'vipTime': a['vipTime']})
    if path == '/offline/add':
        link = f.get('link', '')
        if not re.match(r'https?://', link): return err(1, '无效的链接')
        if a['quota'] <= 0: return err(1, '配额不足')
        start = time.time()
        try: data = fetch(link)
        except Exception as e: return err(1, '下载失败: %s' % e)
        p = put(cloud, '/' + (unquote(base(urlsplit(link).path)) or 'download'), data)
        a['quota'] -= 1
        a['offline'].append({'name': base(p), 'link': link, 'state': 0, 'downloadedCount': len(data),
                             'totalCount': len(data), 'speed': int(len(data) / max(time.time() - start, 0.001))})
        return err(0)
    if path == '/offline/key': return err(1, '无效的密钥')
    if path == '/onedrive/users':
        return js({'errno': 0, 'list': [{'id': i, 'name': S['onedrive'][i]['name'], 'totalQuota': S['onedrive'][i]['totalQuota'],
                                         'usedQuota': sum(n['size'] for n in S['onedrive'][i]['files'].values())} for i in a['onedrive']]})
    if path == '/onedrive/bind':
        code = q.get('code', '')
        if not code: return err(1, '授权码无效')
        i = next((i for i, u in S['onedrive'].items() if u['name'] == code + '@onedrive'), None)
        if i is None:
            i = 'od%d' % node(1)['id']
            S['onedrive'][i] = {'name': code + '@onedrive', 'totalQuota': 5368709120, 'files': {}}
        if i not in a['onedrive']: a['onedrive'].append(i)
        return err(0)
    u = q.get('user')
    if u not in a['onedrive'] or u not in S['onedrive']: return err(2, 'OneDrive 用户不存在')
    t = S['onedrive'][u]['files']
    if path == '/onedrive/list':
        d = norm(q.get('path'))
        if d != '/' and not t.get(d, {}).get('dir'): return err(2, '目录不存在')
        return js({'errno': 0, 'list': [odfile(p, t[p]) for p in children(t, d)]})
    if path == '/onedrive/delete':
        remove(t, norm(q.get('path')))
        return err(0)
    if path == '/onedrive/cFolder':
        d = '/' if q.get('id') == 'root' else next((p for p, n in t.items() if str(n['id']) == q.get('id') and n['dir']), None)
        if d is None or not q.get('name'): return err(2, '目录不存在')
        mkdirs(t, norm(d + '/' + q['name']))
        return err(0)
    if path == '/onedrive/uploadSession':
        sid = secrets.token_hex(12)
        S['sessions'][sid] = {'user': u, 'path': norm(q.get('path')), 'got': []}
        return js({'errno': 0, 'uploadUrl': SVC + '/onedrive/upload/' + sid})
    return 404, {}, b'unknown'


def filecheck(path, q, f, h, method, body):
    a = next((a for a in S['accounts'].values() if q.get('token') in a['tokens']), None)
    try: fs = json.loads(unquote(f.get('NetDiskFile', '')))['fs_id']
    except (ValueError, KeyError, TypeError): fs = None
    n = next((n for b in (a or {}).get('baidu', []) for n in S['baidu'][b]['files'].values() if n['id'] == fs), None)
    if n is None: return err(-1, 'file not found')
    return err(0 if n['md5'] == f.get('tMd5', '').lower() else 1)


HOSTS = {'pan.baidu.com': baidu, 'pcs.baidu.com': baidu, 'd.pcs.baidu.com': baidu, 'pcsdata.baidu.com': baidu,
         'api.filesquare.example': service, 'api.filecheck.example': filecheck}


def route(method, url, h, body):
    u = urlsplit(url)
    fn = HOSTS.get(u.hostname)
    if fn is None: return 502, {}, b'host not served by the stand-in'
    q = {k: v[0] for k, v in parse_qs(u.query, keep_blank_values=True).items()}
    f = {}
    if method == 'POST' and 'urlencoded' in (h.get('Content-Type') or ''):
        f = {k: v[0] for k, v in parse_qs(body.decode('utf-8', 'replace'), keep_blank_values=True).items()}
    with LOCK:
        args = (u.hostname, u.path, q, f, h, method, body) if fn is baidu else (u.path, q, f, h, method, body)
        ret = fn(*args)
        save()
        return ret


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def go(self):
        n = int(self.headers.get('Content-Length') or 0)
        body = self.rfile.read(n) if n else b''
        url = self.path if '://' in self.path else 'http://%s%s' % (self.headers.get('Host', ''), self.path)
        try:
            code, hd, data = route(self.command, url, self.headers, body)
        except Exception:
            traceback.print_exc()
            code, hd, data = 500, {}, b'stand-in error'
        self.send_response(code)
        for k, v in hd.items(): self.send_header(k, v)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        if self.command != 'HEAD': self.wfile.write(data)

    do_GET = do_POST = do_PUT = do_HEAD = go


if __name__ == '__main__':
    for d in ('blobs', 'sessions'): os.makedirs(os.path.join(DATA, d), exist_ok=True)
    if os.path.exists(os.path.join(DATA, 'state.json')):
        with open(os.path.join(DATA, 'state.json')) as fh: S.update(json.load(fh))
    else:
        seed()
        save()
    ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
