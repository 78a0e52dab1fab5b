import base64, json, os, re, signal, subprocess, sys, tempfile, threading, time, urllib.error, urllib.parse, urllib.request
from http.server import BaseHTTPRequestHandler, HTTPServer

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))


def get(path, form=None, timeout=30):
    try:
        r = urllib.request.urlopen('http://127.0.0.1:8080' + path, form and urllib.parse.urlencode(form).encode(), timeout)
    except urllib.error.HTTPError as e:
        r = e
    return r.status, r.read().decode()


def call(action, timeout=30, **form):
    return json.loads(get('/Home/' + action, form or None, timeout)[1])


def add(**form):
    call('InsertFields', **form)
    return int(re.findall(r'fnEdit\((\d+)\)', call('ViewData')['Data'])[-1])


def test_pages():
    for path, text in [('/', 'confirm-delete'), ('/Home/About', 'description page'), ('/Home/Contact', 'contact page')]:
        status, body = get(path)
        assert status == 200 and text in body, path


def test_error_page():
    assert get('/Home/UpdateData') == (500, '<h2>Error</h2>\n<p>An error occurred while processing your request.</p>\n')


def test_insert_stores_fields_and_looks_up_email():
    answer = call('InsertFields', fName='Ann', lName='Lee', email='ann@x.org', phoneNum='5', domain='d', notes='n')
    assert json.loads(answer['Data'])['person']['email'] == 'ann@x.org'
    i = add(fName='Bo', lName='Lee', email='bo@x.org', phoneNum='5', domain='d', notes='n')
    assert call('EditData?ID=%d' % (i - 1))['Data'] == ['Ann', 'Lee', 'ann@x.org', '5', 'd', 'n', str(i - 1)]
    assert call('EditData?ID=%d' % add())['Data'][:6] == [''] * 6
    assert call('InsertFields', email='nobody') == 'failure'


def test_three_adds_in_a_row_answer_at_once():
    for i in range(3):
        assert 'p@x.org' in call('InsertFields', timeout=10, email='p@x.org')['Data']


def test_list_encodes_cells_and_links_each_row():
    i = add(fName="O'Neil & Co", notes='a\nb')
    assert call('ViewData')['Data'].endswith(
        "['%d','O&#39;Neil &amp; Co','','','','','a\\nb', '<a onclick=fnEdit(%d)><b>Edit</b></a>  /  "
        "<a data-target=#confirm-delete onclick=fnDelete(%d)><b>Delete</b></a>']" % (i, i, i))


def test_update_changes_the_row():
    i = add(fName='Old')
    edit = dict(fNameEdit='New', lNameEdit='L', emailEdit='e', phoneNumEdit='p', domainEdit='d', notesEdit='n', id=i)
    assert call('UpdateData', **edit) == 'success'
    assert call('EditData?ID=%d' % i)['Data'] == ['New', 'L', 'e', 'p', 'd', 'n', str(i)]


def test_delete_removes_the_row():
    i = add()
    assert call('DeleteData?ID=%d' % i) == 'success' and 'fnEdit(%d)' % i not in call('ViewData')['Data']


def test_authenticated_client_sends_basic_auth_and_asks_for_json():
    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            Handler.seen = self.headers
            self.send_response(204)
            self.end_headers()
    server = HTTPServer(('127.0.0.1', 0), Handler)
    threading.Thread(target=server.handle_request, daemon=True).start()
    t, bin = tempfile.mkdtemp() + '/t.', ROOT + '/src/bin/'
    open(t + 'cs', 'w').write('class T { static void Main(string[] a) { new Crud_aplication___interviu.Controllers.'
                              'HomeController.AuthenticatedClient().GetAsync(a[0]).Wait(); } }')
    open(t + 'exe.config', 'w').write('<configuration><appSettings><add key="UserName" value="jo"/>'
                                      '<add key="Password" value="pä:ss"/></appSettings></configuration>')
    subprocess.run('mcs -out:%sexe -r:System.Net.Http -r:%sSystem.Web.Mvc.dll -r:%sCrud_aplication___interviu.dll %scs'
                   ' && MONO_PATH=%s mono %sexe http://127.0.0.1:%d/' % (t, bin, bin, t, bin, t, server.server_port), shell=True)
    assert Handler.seen['Authorization'] == 'Basic ' + base64.b64encode('jo:pä:ss'.encode('latin-1')).decode()
    assert Handler.seen['Accept'] == 'application/json'


def test_data_actions_answer_failure_when_the_database_fails():
    subprocess.run(['pkill', '-s', str(app.pid), '-f', 'stubs/sqlserver.py'])
    assert call('ViewData') == 'failure'


app = subprocess.Popen(ROOT + '/run.sh', start_new_session=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
passed = failed = 0
for _ in range(60):
    try:
        if get('/')[0] == 200:
            break
    except OSError:
        pass
    time.sleep(2)
for name, test in list(globals().items()):
    if name.startswith('test_'):
        try:
            test()
            passed += 1
        except Exception as e:
            failed += 1
            print('FAIL', name, repr(e))
os.killpg(app.pid, signal.SIGTERM)
print('%d passed, %d failed' % (passed, failed))
sys.exit(failed > 0)
