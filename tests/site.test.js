// Starts the site with the README's start command on a free port and drives its upload form as a
// browser does; the PSD inputs are written here by ag-psd, an independent PSD writer.
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const { spawn } = require('node:child_process');
const fs = require('node:fs');
const net = require('node:net');
const path = require('node:path');
const { writePsdBuffer } = require('ag-psd');
const { PNG } = require('pngjs');

const src = path.join(__dirname, '..', 'src');
let site, page;

before(async () => {
  const port = await new Promise(done => {
    const server = net.createServer().listen(0, '127.0.0.1', () => {
      const { port } = server.address();
      server.close(() => done(port));
    });
  });
  page = `http://127.0.0.1:${port}/Default.aspx`;
  site = spawn('bash', [path.join(__dirname, '..', 'start.sh')], { env: { ...process.env, PORT: port }, stdio: ['ignore', 'ignore', 'inherit'] });
  for (let i = 0; !(await fetch(page).then(r => r.ok, () => false)); i++) {
    assert.ok(i < 300 && site.exitCode === null, 'the site did not start');
    await new Promise(done => setTimeout(done, 1000));
  }
});

after(() => site.kill());

// Posts the form with the file (or with none chosen) and gives the status the page shows.
async function upload(name, bytes) {
  const form = new FormData();
  for (const [, key, value] of (await (await fetch(page)).text()).matchAll(/name="(__\w+)"[^>]*value="([^"]*)"/g)) {
    form.append(key, value);
  }
  form.append('fupGiveMeAPsd', new Blob(bytes ? [bytes] : []), name);
  form.append('btnGivePsd', 'Upload');
  const html = await (await fetch(page, { method: 'POST', body: form })).text();
  return html.match(/<span id="StatusLabel">([^<]*)<\/span>/)[1];
}

// The attributes of each <tag .../> element of an XML file the page wrote.
const elements = (file, tag) => [...fs.readFileSync(path.join(src, 'psdUploads', file), 'utf8').matchAll(new RegExp(`<${tag} ([^>]*)/>`, 'g'))]
  .map(m => Object.fromEntries([...m[1].matchAll(/(\w+)="([^"]*)"/g)].map(a => [a[1], a[2]])));

const pixels = (width, height, rgba) => ({ width, height, data: new Uint8ClampedArray(width * height * 4).map((_, i) => rgba[i % 4]) });
const psd = children => writePsdBuffer({ width: 64, height: 64, children }, { generateThumbnail: false });

test('the page shows the upload form', async () => {
  const html = await (await fetch(page)).text();
  assert.match(html, /<input type="file" name="fupGiveMeAPsd"/);
  assert.match(html, /<input type="submit" name="btnGivePsd"/);
});

test('a post with no file chosen does nothing', async () => {
  const before = fs.readdirSync(path.join(src, 'psdUploads'));
  assert.strictEqual(await upload('', null), '');
  assert.deepStrictEqual(fs.readdirSync(path.join(src, 'psdUploads')), before);
});

test('a file that is not a PSD is reported', async () => {
  const status = await upload('notes.psd', Buffer.from('just some text, no PSD header'));
  assert.match(status, /^Upload status: The file could not be uploaded\. The following error occured: \S/);
});

test('image layers, in and out of groups, are listed with their PNGs', async () => {
  const status = await upload('images.psd', psd([
    { name: 'Fotó #1', left: 2, top: 3, imageData: pixels(10, 6, [255, 0, 0, 255]) },
    { name: 'Back', left: 20, top: 30, hidden: true, opacity: 0.5, imageData: pixels(5, 4, [0, 0, 255, 128]) },
    { name: 'Group', children: [{ name: 'Inner', left: 1, top: 1, imageData: pixels(3, 3, [0, 255, 0, 255]) }] },
  ]));
  assert.strictEqual(status, 'Upload status: File uploaded!');
  assert.ok(fs.existsSync(path.join(src, 'psdUploads', 'images.psd')));
  const images = elements('images.images.xml', 'Images');
  assert.deepStrictEqual(images.map(i => [i.Name, i.X, i.Y, i.Width, i.Height, i.Visible, i.Opacity]), [
    ['Fotó1', '2', '3', '10', '6', 'true', '255'],
    ['Back', '20', '30', '5', '4', 'false', '128'],
    ['Inner', '1', '1', '3', '3', 'true', '255'],
  ]);
  const colours = images.map(i => {
    const png = PNG.sync.read(fs.readFileSync(i.Source));
    return [png.width, png.height, ...png.data.subarray(0, 4)];
  });
  assert.deepStrictEqual(colours, [[10, 6, 255, 0, 0, 255], [5, 4, 0, 0, 255, 128], [3, 3, 0, 255, 0, 255]]);
});

test('shape layers give their fill, border, radius and line thickness, and one with no pixels no PNG', async () => {
  const units = value => ({ value, units: 'Pixels' });
  const status = await upload('shapes.psd', psd([
    {
      name: 'Button', left: 4, top: 5, imageData: pixels(20, 10, [0, 128, 255, 255]), vectorMask: { paths: [] },
      vectorFill: { type: 'color', color: { r: 0, g: 128, b: 255 } },
      vectorStroke: { strokeEnabled: true, lineWidth: units(3), content: { type: 'color', color: { r: 255, g: 0, b: 0 } } },
      vectorOrigination: { keyDescriptorList: [{ keyOriginType: 1, keyOriginRRectRadii: { topLeft: units(8), topRight: units(8), bottomLeft: units(8), bottomRight: units(8) } }] },
    },
    {
      name: 'Badge', left: 30, top: 2, imageData: pixels(8, 8, [0, 255, 0, 255]), vectorMask: { paths: [] },
      vectorFill: { type: 'color', color: { r: 0, g: 255, b: 0 } },
      effects: { stroke: [{ enabled: true, size: units(2), color: { r: 0, g: 0, b: 255 } }] },
    },
    { name: 'Empty', vectorMask: { paths: [] }, vectorFill: { type: 'color', color: { r: 0, g: 0, b: 0 } } },
  ]));
  assert.strictEqual(status, 'Upload status: File uploaded!');
  const shapes = elements('shapes.shapes.xml', 'Shapes');
  assert.deepStrictEqual(shapes.map(s => [s.Name, s.X, s.Y, s.Width, s.Height, s.Color, s.BorderColor, s.radius, s.linethickness]), [
    ['Button', '4', '5', '20', '10', 'ff0080ff', 'ffff0000', '8', '3'],
    ['Badge', '30', '2', '8', '8', 'ff00ff00', 'ff0000ff', '0', '2'],
    ['Empty', '0', '0', '0', '0', 'ff000000', '', '0', '0'],
  ]);
  assert.deepStrictEqual(shapes.map(s => s.Source && PNG.sync.read(fs.readFileSync(s.Source)).width), [20, 8, '']);
});

test('text layers give their text, font, size, leading and colour', async () => {
  const text = (content, font, fontSize, leading, fillColor) => ({ text: content, transform: [1, 0, 0, 1, 10, 20], style: { font: { name: font }, fontSize, leading, fillColor } });
  const status = await upload('texts.psd', psd([
    { name: 'Title', text: text('Hello (world)', 'ArialMT', 24, 30, { r: 255, g: 0, b: 128 }) },
    { name: 'Body', text: text('Small print', 'Georgia', 10.5, 12.5, { r: 16, g: 32, b: 48 }) },
  ]));
  assert.strictEqual(status, 'Upload status: File uploaded!');
  const texts = elements('texts.texts.xml', 'Text');
  assert.deepStrictEqual(texts.map(t => [t.Txt, t.Font_Family, t.Font_Size, t.Line_Height, t.Color]), [
    ['Hello (world)&#xD;', 'ArialMT', '24', '30', 'ffff0080'],
    ['Small print&#xD;', 'Georgia', '10.5', '12.5', 'ff102030'],
  ]);
});

test('a layer stored raw, with only a Pascal name, is decoded too', async () => {
  // ag-psd writes channels RLE-compressed only: this file is laid out by hand, one 2x1 layer with raw R, G, B.
  const be = (n, size) => { const b = Buffer.alloc(size); b.writeIntBE(n, 0, size); return b; };
  const channels = [[255, 0], [0, 255], [0, 0]].map(bytes => Buffer.from([0, 0, ...bytes]));
  const layers = Buffer.concat([be(1, 2), be(0, 4), be(0, 4), be(1, 4), be(2, 4), be(3, 2),
    ...channels.map((c, i) => Buffer.concat([be(i, 2), be(c.length, 4)])), Buffer.from('8BIMnorm'), Buffer.from([255, 0, 0, 0]),
    be(12, 4), be(0, 4), be(0, 4), Buffer.from('\x03Raw'), ...channels]);
  const file = Buffer.concat([Buffer.from('8BPS'), be(1, 2), Buffer.alloc(6), be(3, 2), be(1, 4), be(2, 4), be(8, 2), be(3, 2),
    be(0, 4), be(0, 4), be(layers.length + 4, 4), be(layers.length, 4), layers]);
  assert.strictEqual(await upload('raw.psd', file), 'Upload status: File uploaded!');
  const [image] = elements('images.raw.xml', 'Images');
  assert.strictEqual(image.Name, 'Raw');
  assert.deepStrictEqual([...PNG.sync.read(fs.readFileSync(image.Source)).data], [255, 0, 0, 255, 0, 255, 0, 255]);
});
