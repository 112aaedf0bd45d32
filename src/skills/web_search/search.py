"""web_search tool (WebSearchSkill): {query, max_results? (default 5, at most 10)} -> JSON {query, results:
[{title, url, snippet}]} read from Bing's result page (no API key; cn.bing.com is reachable in mainland China)."""
import base64, html, json, os, re, sys, urllib.parse, urllib.request
sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
from skill_io import need, run

UA = 'Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/124.0 Safari/537.36'


def text(s):
    return html.unescape(re.sub(r'<[^>]+>', '', s or '')).strip()


def real_url(u):
    """Bing wraps links as /ck/a?...&u=a1<base64url of the target>."""
    q = urllib.parse.parse_qs(urllib.parse.urlparse(u).query).get('u', [''])[0]
    if '/ck/a?' in u and q.startswith('a1'):
        return base64.urlsafe_b64decode(q[2:] + '=' * (-len(q[2:]) % 4)).decode('utf-8', 'replace')
    return u


def parse(page, n):
    out = []
    for block in page.split('<li class="b_algo"')[1:]:
        a = re.search(r'<h2[^>]*>\s*<a[^>]*href="([^"]+)"[^>]*>(.*?)</a>', block, re.S)
        p = re.search(r'<p[^>]*>(.*?)</p>', block, re.S)
        if a:
            out.append({'title': text(a.group(2)), 'url': real_url(html.unescape(a.group(1))), 'snippet': text(p.group(1) if p else '')})
    return out[:n]


def main(a):
    query = str(need(a, 'query')).strip()
    n = max(1, min(int(a.get('max_results') or 5), 10))
    url = 'https://cn.bing.com/search?' + urllib.parse.urlencode({'q': query, 'count': n * 2})
    req = urllib.request.Request(url, headers={'User-Agent': UA, 'Accept-Language': 'zh-CN,zh;q=0.9,en;q=0.8'})
    try:
        with urllib.request.urlopen(req, timeout=20) as r:
            page = r.read().decode('utf-8', 'replace')
    except Exception as e:
        raise RuntimeError('搜索请求失败: %s' % e)
    return {'query': query, 'results': parse(page, n)}


run(main)
